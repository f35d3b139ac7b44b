/*
 * Protobuf messages for a registration request and its callback, each with one required int
 * serverId as field 1. The two classes have the same field layout, so the same id encodes to
 * identical bytes in either one. Which of the two a message is must therefore be known from
 * outside its bytes.
 */
using System;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"RegisterProxyServerClient")]
  public class RegisterProxyServerClient : global::ProtoBuf.IExtensible
  {
    public RegisterProxyServerClient() {}
    
    private int _serverId;

    /// <summary>
    /// A plain varint, so a negative id takes ten bytes.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"serverId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int serverId
    {
        get { return _serverId; }
        set { _serverId = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
  
  
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"RegisterProxyServerClientCallBack")]
  public class RegisterProxyServerClientCallBack : global::ProtoBuf.IExtensible
  {
    public RegisterProxyServerClientCallBack() {}
    
    private int _serverId;

    /// <summary>
    /// Same field number and encoding as in the request.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"serverId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int serverId
    {
        get { return _serverId; }
        set { _serverId = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
}
