/*
 * Protobuf message with one required long param and a repeated list of RouterUnit entries.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
    [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"RouterList")]
    public class RouterList : global::ProtoBuf.IExtensible
    {
        public RouterList() { }

        private long _param;
        /// <summary>
        /// Created with the object and exposed without a setter, so units is never null and
        /// decoding appends to this list.
        /// </summary>
        private readonly global::System.Collections.Generic.List<NetMessageCommon.RouterUnit> _units = new global::System.Collections.Generic.List<NetMessageCommon.RouterUnit>();


        /// <summary>
        /// Field 1, written as a 64-bit varint.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"param", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public long param
        {
            get { return _param; }
            set { _param = value; }
        }

        /// <summary>
        /// Each RouterUnit is written as a nested message under field 2, and an empty list writes
        /// nothing.
        /// </summary>
        [global::ProtoBuf.ProtoMember(2, Name = @"units", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public global::System.Collections.Generic.List<NetMessageCommon.RouterUnit> units
        {
            get { return _units; }
        }
        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
