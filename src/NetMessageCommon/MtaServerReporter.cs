/*
 * Protobuf message with a required reporter type, a required event id and a repeated list of
 * string key/value pairs.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
    [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"MtaServerReporter")]
    public class MtaServerReporter : global::ProtoBuf.IExtensible
    {
        public MtaServerReporter() { }

        private MtaReporterType _mtaReporterType;
        private string _eventId;
        /// <summary>
        /// The list is created once and has no setter, so it is never null. Callers and the
        /// deserializer add pairs to this same list.
        /// </summary>
        private readonly global::System.Collections.Generic.List<NetMessageCommon.StringStringKeyValue> _paramsKv = new global::System.Collections.Generic.List<NetMessageCommon.StringStringKeyValue>();


        /// <summary>
        /// The enum is written as its integer value in a varint, so both sides need the same
        /// MtaReporterType numbering.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"mtaReporterType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public NetMessageCommon.MtaReporterType mtaReporterType
        {
            get { return _mtaReporterType; }
            set { _mtaReporterType = value; }
        }
        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"eventId", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string eventId
        {
            get { return _eventId; }
            set { _eventId = value; }
        }

        /// <summary>
        /// Repeated and not required, so an empty list writes nothing, and decoding adds one entry
        /// for each pair it finds.
        /// </summary>
        [global::ProtoBuf.ProtoMember(3, Name = @"paramsKv", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public global::System.Collections.Generic.List<NetMessageCommon.StringStringKeyValue> paramsKv
        {
            get { return _paramsKv; }
        }
        /// <summary>
        /// Storage for undeclared fields, created only when requested.
        /// </summary>
        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
