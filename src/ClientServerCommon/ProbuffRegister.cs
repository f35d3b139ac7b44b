/*
 * Holds protobuf-net serializers and deserializers keyed by MessageType, each registered for a
 * payload type T and looked up by message id during encoding and decoding. Registration and lookup
 * errors are logged, not thrown. Lookups return null for unknown ids, so callers either check
 * HasProbuffSerializer or HasProbuffDeserializer first or must handle null.
 */
using System;
using NetMessageCommon;
using System.Collections.Generic;

namespace ClientServerCommon
{
    public class ProbuffRegister
    {
        protected Dictionary<MessageType, IProbuffSerializer> m_probuffSerializers = new Dictionary<MessageType, IProbuffSerializer>();
        protected Dictionary<MessageType, IProbuffDeserializer> m_probuffDeserializers = new Dictionary<MessageType, IProbuffDeserializer>();

        public void registerProbuffSerializer<T>(MessageType messageType)
        {
            try
            {
                IProbuffSerializer probuffSerializer = new ProbuffSerializer<T>();

                // Rejects a T that is already registered under any message type, since two
                // ProbuffSerializer<T> types compare equal; a message type registered twice makes
                // Dictionary.Add throw ArgumentException. Either way the error is logged, the
                // earlier entry stays and the new one is dropped. Example: registering T for ids A
                // and then B leaves B without a serializer.
                foreach (KeyValuePair<MessageType, IProbuffSerializer> kv in m_probuffSerializers)
                {
                    if (probuffSerializer.GetType() == kv.Value.GetType())
                    {
                        throw new Exception("[Can't Register Same Probuff Serializer] ");
                    }
                }

                m_probuffSerializers.Add(messageType, probuffSerializer);
            }
            catch (Exception e)
            {
                LogUtilServer.All.Error("[Register Probuff Serializer Exception] messageType = " + messageType + " <T> = " + typeof(T), e);
            }
        }


        public void registerProbuffDeserializer<T>(MessageType messageType)
        {
            try
            {
                IProbuffDeserializer probuffDeserializer = new ProbuffDeserializer<T>();

                // The same rule of one registration per T applies as for serializers.
                foreach (KeyValuePair<MessageType, IProbuffDeserializer> kv in m_probuffDeserializers)
                {
                    if (probuffDeserializer.GetType() == kv.Value.GetType())
                    {
                        throw new Exception("[Can't Register Same Probuff Deserializer] ");
                    }
                }

                m_probuffDeserializers.Add(messageType, new ProbuffDeserializer<T>());
            }
            catch (Exception e)
            {
                LogUtilServer.All.Error("[Register Probuff Deserializer Exception] messageType = " + messageType + " <T> = " + typeof(T), e);
            }
        }


        public IProbuffSerializer getProbuffSerializer(MessageType messageId)
        {
            try
            {
                // A missing id raises KeyNotFoundException, which is logged and turned into null.
                return m_probuffSerializers[messageId];
            }
            catch (Exception e)
            {
                LogUtilServer.All.Error("ProtoBuf Serializers can't find messageType = " + messageId, e);
                return null;
            }
        }


        public IProbuffDeserializer getProbuffDeserializer(MessageType messageId)
        {
            try
            {
                return m_probuffDeserializers[messageId];
            }
            catch (Exception e)
            {
                LogUtilServer.All.Error("ProtoBuf Deserializers can't find messageType = " + messageId, e);
                return null;
            }
        }


        public Boolean HasProbuffSerializer(MessageType messageId)
        {
            return m_probuffSerializers.ContainsKey(messageId);
        }

        public Boolean HasProbuffDeserializer(MessageType messageId)
        {
            return m_probuffDeserializers.ContainsKey(messageId);
        }
    }
}
