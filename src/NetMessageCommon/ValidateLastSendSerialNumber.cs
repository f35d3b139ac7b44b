/*
 * Protobuf message holding the same three required fields as SyncLastSendSerialNumber, numbered 1
 * to 3: the sending context guid, the last sent serial number and the last sent message type.
 */
using System;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"ValidateLastSendSerialNumber")]
  public class ValidateLastSendSerialNumber : global::ProtoBuf.IExtensible
  {
    public ValidateLastSendSerialNumber() {}
    
    private string _sendNetContextGuid;
    private int _lastSendSerialNumber;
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
    /// <summary>
    /// The enum is written as its integer value, so the MessageType numbering must match on both
    /// sides.
    /// </summary>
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
