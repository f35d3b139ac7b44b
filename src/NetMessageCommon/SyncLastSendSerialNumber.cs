/*
 * Protobuf message with the sending context's guid, its last sent serial number and its last sent
 * message type, as required fields 1 to 3. ValidateLastSendSerialNumber has the same field numbers
 * and types, so the same values encode to the same bytes in either class.
 */
using System;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"SyncLastSendSerialNumber")]
  public class SyncLastSendSerialNumber : global::ProtoBuf.IExtensible
  {
    public SyncLastSendSerialNumber() {}
    
    private string _sendNetContextGuid;
    private int _lastSendSerialNumber;
    /// <summary>
    /// The MessageType enum is written as its integer value, so both sides need the same numbering.
    /// </summary>
    private MessageType _lastSendMessageType;

    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"sendNetContextGuid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string sendNetContextGuid
    {
        get { return _sendNetContextGuid; }
        set { _sendNetContextGuid = value; }
    }
    /// <summary>
    /// A plain varint, so a negative serial number takes ten bytes.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"lastSendSerialNumber", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int lastSendSerialNumber
    {
        get { return _lastSendSerialNumber; }
        set { _lastSendSerialNumber = value; }
    }
    [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name=@"lastSendMessageType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public NetMessageCommon.MessageType lastSendMessageType
    {
        get { return _lastSendMessageType; }
        set { _lastSendMessageType = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
}
