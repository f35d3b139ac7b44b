/*
 * A protobuf-net message for an account's position, with four required fields numbered 1 to 4 and
 * an optional string numbered 5. Each property reads and writes a private backing field. The
 * extension object keeps, for the IExtensible interface, any fields this class does not declare.
 */
using System;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
    /// <summary>
    /// Where an account sits: room server, table and seat, -1 for none. AccountPositionUtil holds
    /// the rules.
    /// </summary>
    [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"AccountPosition")]
    public class AccountPosition : global::ProtoBuf.IExtensible
    {
        public AccountPosition() { }

        private bool _inUse;
        private int _roomServerId;
        private int _tableIndex;
        private int _seatIndex;
        private string _targetGameGuid;

        /// <summary>
        /// The numbers in ProtoMember identify the fields on the wire; renumbering them breaks the
        /// decoding of data already encoded.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"inUse", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public bool inUse
        {
            get { return _inUse; }
            set { _inUse = value; }
        }
        /// <summary>
        /// TwosComplement writes the int as a plain varint, so -1, the value for none, costs ten
        /// bytes on the wire.
        /// </summary>
        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"roomServerId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int roomServerId
        {
            get { return _roomServerId; }
            set { _roomServerId = value; }
        }
        [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name = @"tableIndex", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int tableIndex
        {
            get { return _tableIndex; }
            set { _tableIndex = value; }
        }
        [global::ProtoBuf.ProtoMember(4, IsRequired = true, Name = @"seatIndex", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int seatIndex
        {
            get { return _seatIndex; }
            set { _seatIndex = value; }
        }
        /// <summary>
        /// Optional: UnUse clears it to null.
        /// </summary>
        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"targetGameGuid", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string targetGameGuid
        {
            get { return _targetGameGuid; }
            set { _targetGameGuid = value; }
        }
        private global::ProtoBuf.IExtension extensionObject;
        /// <summary>
        /// Extensible.GetExtensionObject creates the extension object only when createIfMissing is
        /// set, and stores it in extensionObject by reference.
        /// </summary>
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
