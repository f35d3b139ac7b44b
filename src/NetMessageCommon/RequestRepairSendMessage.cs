/*
 * Protobuf message with three required fields, numbered 1 to 3: the sending context's guid as a
 * string, the last received serial number as an int and the last received message type as an enum.
 */
using System;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"RequestRepairSendMessage")]
  public class RequestRepairSendMessage : global::ProtoBuf.IExtensible
  {
    public RequestRepairSendMessage() {}
    
    private string _sendNetContextGuid;
    /// <summary>
    /// Written as a plain varint, so a negative value would take ten bytes.
    /// </summary>
    private int _lastReceiveSerialNumber;
    private MessageType _lastReceiveMessageType;

    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"sendNetContextGuid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string sendNetContextGuid
    {
        get { return _sendNetContextGuid; }
        set { _sendNetContextGuid = value; }
    }
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"lastReceiveSerialNumber", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int lastReceiveSerialNumber
    {
        get { return _lastReceiveSerialNumber; }
        set { _lastReceiveSerialNumber = value; }
    }
    /// <summary>
    /// The enum goes over the wire as its integer value, so both sides need the same MessageType
    /// numbering.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name=@"lastReceiveMessageType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public NetMessageCommon.MessageType lastReceiveMessageType
    {
        get { return _lastReceiveMessageType; }
        set { _lastReceiveMessageType = value; }
    }
    /// <summary>
    /// Storage for undeclared fields, created only when requested.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
}
