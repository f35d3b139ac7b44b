/*
 * Protobuf message reporting a server exception. It has four required fields: a user-facing string
 * id, a technical message, the server id and a time string.
 */
using System;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
    //服务器出现异常
    [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"ServerExceptionNotify")]
    public class ServerExceptionNotify : global::ProtoBuf.IExtensible
    {
        public ServerExceptionNotify() { }

        private string _messageForUserStringId;
        private string _messageForTech;
        private int _serverId;
        /// <summary>
        /// The time is kept as a string, so this class enforces no format or time zone.
        /// </summary>
        private string _time;

        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"messageForUserStringId", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string messageForUserStringId
        {
            get { return _messageForUserStringId; }
            set { _messageForUserStringId = value; }
        }
        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"messageForTech", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string messageForTech
        {
            get { return _messageForTech; }
            set { _messageForTech = value; }
        }
        /// <summary>
        /// serverId is a plain varint, while the two text fields before it use the default string
        /// encoding.
        /// </summary>
        [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name = @"serverId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int serverId
        {
            get { return _serverId; }
            set { _serverId = value; }
        }
        [global::ProtoBuf.ProtoMember(4, IsRequired = true, Name = @"time", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string time
        {
            get { return _time; }
            set { _time = value; }
        }
        /// <summary>
        /// Storage for undeclared fields, created only when requested.
        /// </summary>
        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
