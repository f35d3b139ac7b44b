/*
 * Protobuf messages for a heartbeat exchange and for reporting that a server check has finished.
 * NetHeartBeat carries one timestamp string, NetHeartBeatFeedback carries three, and
 * ServerAuthCompleted carries a server context guid, a result flag, a reconnect flag and an older
 * client context guid. Every field is required and numbered from 1 in declaration order. A field
 * number cannot change on one side without breaking decoding on the other. Timestamps and guids
 * travel as plain strings, and whatever code fills them sets their format.
 */
using System;
using Environment = System.Environment;
using ProtoBuf;
using System.Xml.Serialization;

namespace NetMessageCommon
{
  /// <summary>
  /// 网络消息心跳请求
  /// </summary>
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"NetHeartBeat")]
  public class NetHeartBeat : global::ProtoBuf.IExtensible
  {
    public NetHeartBeat() {}
    
    /// <summary>
    /// Field 1 on the wire. The class does not parse or check the string.
    /// </summary>
    private string _timeStamp;

    /// <summary>
    /// 执行请求时的时间戳
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"timeStamp", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string timeStamp
    {
        get { return _timeStamp; }
        set { _timeStamp = value; }
    }
    /// <summary>
    /// Storage for fields not declared here, created only when requested. Each class below repeats
    /// this pattern.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
  
   /// <summary>
  /// 网络消息心跳反馈消息
  /// </summary>
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"NetHeartBeatFeedback")]
  public class NetHeartBeatFeedback : global::ProtoBuf.IExtensible
  {
    public NetHeartBeatFeedback() {}

    /// <summary>
    /// Three separate required string fields, 1 to 3. The class computes nothing from them.
    /// </summary>
    private string _requestTimeStamp;
    private string _responseTimeStamp;
    private string _returnTimeStamp;

    /// <summary>
    /// 心跳请求的时间戳（客户端的时间戳)
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"requestTimeStamp", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string requestTimeStamp
    {
        get { return _requestTimeStamp; }
        set { _requestTimeStamp = value; }
    }
    /// <summary>
    /// 当前时间戳（服务器的时间戳）
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"responseTimeStamp", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string responseTimeStamp
    {
        get { return _responseTimeStamp; }
        set { _responseTimeStamp = value; }
    }
    /// <summary>
    /// 服务器反馈的时间戳
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name=@"returnTimeStamp", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string returnTimeStamp
    {
        get { return _returnTimeStamp; }
        set { _returnTimeStamp = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
  
  /// <summary>
  /// 服务器校验完成的消息
  /// </summary>
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"ServerAuthCompleted")]
  public class ServerAuthCompleted : global::ProtoBuf.IExtensible
  {
    public ServerAuthCompleted() {}
    
    /// <summary>
    /// Both guid fields are strings, and both flags are bools written as varints 0 or 1.
    /// </summary>
    private string _serverNetContextGuid;
    private bool _result;
    private bool _isReconnect;
    private string _oldClientNetContextGuid;
    /// <summary>
    /// 服务器唯一标识
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"serverNetContextGuid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string serverNetContextGuid
    {
        get { return _serverNetContextGuid; }
        set { _serverNetContextGuid = value; }
    }
    /// <summary>
    /// Because the field is required, false is written explicitly rather than left out.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"result", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public bool result
    {
        get { return _result; }
        set { _result = value; }
    }
    [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name=@"isReconnect", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public bool isReconnect
    {
        get { return _isReconnect; }
        set { _isReconnect = value; }
    }
    /// <summary>
    /// Field 4. The class does not link it to isReconnect; both are always present together in the
    /// message.
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, IsRequired = true, Name=@"oldClientNetContextGuid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string oldClientNetContextGuid
    {
        get { return _oldClientNetContextGuid; }
        set { _oldClientNetContextGuid = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }
}
