/*
 * Protobuf message carrying one integer load value as required field 1.
 */
using System;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
    //进程server定时上报自己的负载情况
    [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"LoadReport")]
    public class LoadReport : global::ProtoBuf.IExtensible
    {
        public LoadReport() { }

        private int _load;

        /// <summary>
        /// TwosComplement writes a plain varint, so a negative load takes ten bytes. Because the
        /// field is required, it is written even when it is 0.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"load", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int load
        {
            get { return _load; }
            set { _load = value; }
        }
        /// <summary>
        /// Holds fields this class does not declare that were found while reading a message. It is
        /// created only when createIfMissing is true.
        /// </summary>
        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
