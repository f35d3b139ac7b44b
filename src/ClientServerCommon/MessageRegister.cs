using System;
using System.Collections.Generic;
using NetMessageCommon;

namespace ClientServerCommon
{
    /// <summary>
    /// Ties each message class to its id: the id map gives a message object's id on send, and the
    /// ProbuffRegister encodes and decodes by id. The framework's own messages are known from
    /// construction; callers register theirs with register.
    /// </summary>
    public class MessageRegister
    {
        private ProbuffRegister m_probuffRegister = new ProbuffRegister();
        private Dictionary<Type, MessageType> m_messageTypes = new Dictionary<Type, MessageType>();

        public ProbuffRegister ProbuffRegister
        {
            get { return m_probuffRegister; }
        }

        public MessageRegister()
        {
            register<NetHeartBeat>(MessageType.NET_HEART_BEAT);
            register<NetHeartBeatFeedback>(MessageType.NET_HEART_BEAT_FEEDBACK);
            register<ServerAuthCompleted>(MessageType.SERVER_AUTH_COMPLETED);
            register<SyncLastSendSerialNumber>(MessageType.SYNC_LAST_SEND_SERIAL_NUMBER);
            register<ValidateLastSendSerialNumber>(MessageType.VALIDATE_LAST_SEND_SERIAL_NUMBER);
            register<RequestRepairSendMessage>(MessageType.REQUEST_REPAIR_SEND_MESSAGE);
        }

        public void register<T>(MessageType messageType)
        {
            m_messageTypes[typeof(T)] = messageType;
            m_probuffRegister.registerProbuffSerializer<T>(messageType);
            m_probuffRegister.registerProbuffDeserializer<T>(messageType);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a class that was never registered.
        /// </summary>
        public MessageType getMessageType(object msg)
        {
            return m_messageTypes[msg.GetType()];
        }
    }
}
