/*
 * Models one logical connection endpoint that can outlive the socket attached to it. It queues
 * outgoing messages and stamps each non-base message with an increasing send serial number when it
 * is queued. It checks that received messages carry consecutive serial numbers, and it tracks a
 * lifecycle status (authing, authed, wait-remove) together with disconnect and removal timestamps.
 * The attached SocketInfo supplies message type lookup and connection state. Subclasses supply the
 * mark that keys the context in NetContextManager and decide which messages count as auth
 * messages.
 */
using ClientServerCommon;
using NetMessageCommon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Game7Util;

namespace ServerCommon
{
    public abstract class NetContext
    {
        #region NetContextStatus

        private NetContextStatus m_netContextStatus;
        private DateTime m_waitRemoveStartTime;
        private string m_waitRemoveReason;

        #endregion

        private Guid guid = System.Guid.NewGuid();
        private DateTime m_createTimeStamp = TimeUtil.NowDateTime();

        /// <summary>
        /// DateTime.MaxValue means no disconnect has been stamped. CheckSocketInfoDisconnect
        /// replaces it with the first time the socket is seen down, and SetSocketInfo with a
        /// non-null socket puts MaxValue back.
        /// </summary>
        private DateTime m_socketInfoDisconnectStartTime = DateTime.MaxValue;
        private SocketInfo m_socketInfo;


        //发送, 正在等待发送的消息 或 快速发送(不需要权限验证就能发送) 的消息
        private List<ClientServerCommon.NetMessage> m_waitSendMessage = new List<ClientServerCommon.NetMessage>();
        //发送, 这个是为了二次开发用的，有时可能需要删除掉一部分消息。
        private bool m_isCacheSendMessage;
        //发送, 在缓存发送消息中生存的消息
        private List<ClientServerCommon.NetMessage> m_cachedSendMessage = new List<ClientServerCommon.NetMessage>();
        //发送, 在发送失败消息之前的缓存消息
        private List<ClientServerCommon.NetMessage> m_priorSendMessageBeforeSendFailMessage = new List<ClientServerCommon.NetMessage>();
        //发送, 暂时存储一些发送前的消息
        private CycleList<ClientServerCommon.NetMessage> m_tempCachedSendMessage = new CycleList<ClientServerCommon.NetMessage>();

        // 发送序列号
        private int m_lastSendSerialNumber = ConstantUtil.IntInvalid;
        /// <summary>
        /// The type of the last numbered message queued. NetContextManager.Bind reports it to the
        /// peer alongside LastSendSerialNumber.
        /// </summary>
        private NetMessageCommon.MessageType m_lastSendMessageType;

        // 接收日志标识
        private string m_netContextGuidOfLastReceiveSerailNumber;

        // 接收序列号
        private int m_lastReceiveSerialNumber = ConstantUtil.IntInvalid;
        /// <summary>
        /// Updated only on an in-order receive or by the three-argument setter, not when the first
        /// numbered message sets the baseline.
        /// </summary>
        private NetMessageCommon.MessageType m_lastReceiveMessageType;


        /// <summary>
        /// Each of these holds at most one pending repair message; the setters keep the first one
        /// until the matching Clear method sets it back to null.
        /// </summary>
        private NetMessageCommon.RequestRepairSendMessage m_requestRepairSendMessage;
        private NetMessageCommon.RequestRepairSendMessage m_responseRequestRepairSendMessage;

        public int _DebugAbortMsgLastReceiveSerialNumber = 10;
        public int _DebugAbortMsgLastReceiveSerialNumberStep = 10;



        public NetContextStatus NetContextStatus
        {
            get { return m_netContextStatus; }
        }

        public Guid Guid
        {
            get { return this.guid; }
        }

        public DateTime CreateTimeStamp
        {
            get { return m_createTimeStamp; }
        }

        public DateTime SocketInfoDisconnectStartTime
        {
            get { return m_socketInfoDisconnectStartTime; }
        }

        public DateTime WaitRemoveStartTime
        {
            get { return m_waitRemoveStartTime; }
        }

        public string WaitRemoveReason
        {
            get { return m_waitRemoveReason; }
        }

        public SocketInfo SocketInfo
        {
            get { return this.m_socketInfo; }
        }

        /// <summary>
        /// Builds a log tag from the guid, channel, mark, status and socket flag. It calls
        /// OnGetNetContextMark directly rather than the cached mark, so a forced mark does not
        /// appear here.
        /// </summary>
        public string Flag
        {
            get 
            { 
                string log = "[NetContext: " + this.Guid.ToString() + " ";

                if (this.SocketInfo != null)
                {
                    log += this.SocketInfo.NetChannel + " ";
                }
                else
                {
                    log += "unkown_channel ";
                }

                log += OnGetNetContextMark() + " ";

                log += this.NetContextStatus + " ";

                if (this.SocketInfo != null)
                {
                    log += this.SocketInfo.flag;
                }
                else
                {
                    log += " SocketInfo=null";
                }

                log += "]";

                return log;
            }
        }

        public List<ClientServerCommon.NetMessage> WaitSendMessage
        {
            get { return m_waitSendMessage; }
        }

        public bool IsCacheSendMessage
        {
            get { return m_isCacheSendMessage; }
        }

        public List<ClientServerCommon.NetMessage> CachedSendMessage
        {
            get { return m_cachedSendMessage; }
        }

        public List<ClientServerCommon.NetMessage> PriorSendMessageBeforeSendFailMessage
        {
            get { return m_priorSendMessageBeforeSendFailMessage; }
        }
        
        public CycleList<ClientServerCommon.NetMessage> TempCachedSendMessage
        {
            get { return m_tempCachedSendMessage; }
        }

        public int LastSendSerialNumber
        {
            get { return m_lastSendSerialNumber; }
        }

        public NetMessageCommon.MessageType LastSendMessageType
        {
            get { return m_lastSendMessageType; }
        }


        public abstract void OnInit();

        public NetContext()
        {
            // The temp send list is sized once here from NetContextTempCachedSendMessageMaxSize,
            // before any message can be recorded.
            TempCachedSendMessage.Init(SocketConstant.NetContextTempCachedSendMessageMaxSize);
        }


        /// <summary>
        /// Base messages in 9000 to 9999 skip numbering and every cache. Other messages get a
        /// serial number, go into TempCachedSendMessage and update the last sent type. Game
        /// messages in 1 to 499 are also kept in CachedSendMessage while caching is on.
        /// </summary>
        public void RecordSendNetMessage(ClientServerCommon.NetMessage netMsg)
        {
            if (!SocketConstant.IS_NET_BASE_MESSAGE_BASE(netMsg.MessageId))
            {
                this.IncreaseSendSerialNumber(netMsg);

                TempCachedSendMessage.Add(netMsg);

                m_lastSendMessageType = netMsg.MessageId;


                if (IsCacheSendMessage)
                {
                    if (SocketConstant.IS_CG_MESSAGE_BASE_GAME(netMsg.MessageId))
                    {
                        CachedSendMessage.Add(netMsg);
                    }
                }
            }
        }

        public void IncreaseSendSerialNumber(ClientServerCommon.NetMessage netMsg)
        {
            // The invalid marker means nothing has been numbered yet. It is set to 0 so that the
            // increment below gives the first message number 1; each later message gets the
            // previous number + 1.
            if (LastSendSerialNumber == ConstantUtil.IntInvalid)
            {
                this.m_lastSendSerialNumber = 0;
                netMsg.SerialNumber = this.LastSendSerialNumber;
            }

            if (LogUtilServer.LogLevelSetting == LogLevel.DeepDebug)
            {
                LogUtilServer.All.DeepDebug("NetContext.IncreaseSendSerialNumber. [Send] "+ this.Flag + " "+(m_lastSendSerialNumber + 1) +" netMsg = "+netMsg.ToString());
            }
            // The context counter and the message both take the new value; for example, after 7
            // the next message gets 8.
            netMsg.SerialNumber = this.m_lastSendSerialNumber = m_lastSendSerialNumber + 1;
        }


        #region Receive SerialNumber


        public string NetContextGuidOfLastReceiveSerailNumber
        {
            get { return m_netContextGuidOfLastReceiveSerailNumber; }
        }

        public int LastReceiveSerialNumber
        {
            get { return m_lastReceiveSerialNumber; }
        }

        public NetMessageCommon.MessageType LastReceiveMessageType
        {
            get { return m_lastReceiveMessageType; }
        }

        /// <summary>
        /// Overwrites all three receive fields directly, with none of the ordering checks the
        /// overload below applies.
        /// </summary>
        public void SetLastReceivedSerialNumber(int lastReceivedSerialNumber, NetMessageCommon.MessageType lastReceiveMessageType, string netContextGuid)
        {
            this.m_netContextGuidOfLastReceiveSerailNumber = netContextGuid;
            this.m_lastReceiveSerialNumber = lastReceivedSerialNumber;
            this.m_lastReceiveMessageType = lastReceiveMessageType; 
        }

        /// <summary>
        /// 检查发送顺序，确定收到的消息是发送过来的第几条
        /// 本地主动发起的话就是递增1
        /// </summary>
        /// <param name="netMsg"></param>
        /// <returns></returns>
        public bool SetLastReceivedSerialNumber(ClientServerCommon.NetMessage netMsg)
        {
            // Base messages are not numbered, so they always pass.
            if (SocketConstant.IS_NET_BASE_MESSAGE_BASE(netMsg.MessageId))
            { 
            }
            else
            {
                int lastReceivedSerialNumber = netMsg.SerialNumber;

                // The first numbered message is accepted whatever its number and sets the
                // baseline; its message type is not stored.
                if (LastReceiveSerialNumber == ConstantUtil.IntInvalid)
                {
                    int oldLastReceiveSerialNumber = this.m_lastReceiveSerialNumber;
                    this.m_lastReceiveSerialNumber = lastReceivedSerialNumber;

                    LogUtilServer.All.DeepDebug("NetContext.SetLastReceivedSerialNumber. (first) [Receive] " + this.Flag + " old:" + oldLastReceiveSerialNumber + " now:" + this.LastReceiveSerialNumber);
                    
                    return true;
                }
                else
                {
                    // After the baseline, only exactly the next number is accepted. With last 5,
                    // serial 6 returns true and stores 6; a repeated 5 or a jump to 8 returns
                    // false and leaves the state unchanged.
                    if (LastReceiveSerialNumber + 1 == lastReceivedSerialNumber)
                    {
                        int oldLastReceiveSerialNumber = this.m_lastReceiveSerialNumber;
                        this.m_lastReceiveSerialNumber = lastReceivedSerialNumber;

                        this.m_lastReceiveMessageType = netMsg.MessageId;

                        LogUtilServer.All.DeepDebug("NetContext.SetLastReceivedSerialNumber. [Receive] " + this.Flag + " old:" + oldLastReceiveSerialNumber + " now:" + this.LastReceiveSerialNumber);
                        
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }

            }

            return true;
        }

        #endregion Receive SerialNumber

        #region

        public NetMessageCommon.RequestRepairSendMessage RequestRepairSendMessage
        {
            get { return m_requestRepairSendMessage; }
        }

        /// <summary>
        /// The first request wins; later ones are ignored until ClearRequestRepairSendMessage
        /// resets it to null.
        /// </summary>
        public void SetNeedRequestRepairSendMessage(NetMessageCommon.RequestRepairSendMessage msg)
        {
            if (m_requestRepairSendMessage == null)
            {
                m_requestRepairSendMessage = msg;
            }
        }

        public void ClearRequestRepairSendMessage()
        {
            m_requestRepairSendMessage = null;
        }


        public NetMessageCommon.RequestRepairSendMessage ResponseRequestRepairSendMessage
        {
            get { return m_responseRequestRepairSendMessage; }
        }

        /// <summary>
        /// Same first-wins rule for the response slot, cleared by
        /// ClearResponseRequestRepairSendMessage.
        /// </summary>
        public void SetNeedResponseRequestRepairSendMessage(NetMessageCommon.RequestRepairSendMessage msg)
        {
            if (m_responseRequestRepairSendMessage == null)
            {
                m_responseRequestRepairSendMessage = msg;
            }
        }

        public void ClearResponseRequestRepairSendMessage()
        {
            m_responseRequestRepairSendMessage = null;
        }

        #endregion

        public abstract string OnGetNetContextMark();

        /// <summary>
        /// Returned as the mark by NetContextSocketConnector when no client mark has been set.
        /// </summary>
        public static readonly String NET_CONTEXT_MARK_ONLY_ONE = "OnlyOne";

        /// <summary>
        /// Added by ForceSetNetContextMark. NetContextManager.AddNetContext logs an error when a
        /// mark contains it.
        /// </summary>
        public static readonly string FORCE_MARK_PREFIX = "ForceMark:";



        /// <summary>
        /// A missing socket counts as disconnected, as do the Closed and Failed states.
        /// </summary>
        public bool IsSocketInfoDisconnected()
        {
            if (this.SocketInfo == null || this.SocketInfo.SocketInfoStatus == SocketInfoStatus.Closed || this.SocketInfo.SocketInfoStatus == SocketInfoStatus.Failed)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same test as IsSocketInfoDisconnected but also stamps the disconnect start
        /// time. Later calls keep the first stamp, so the timeout is measured from the first
        /// detection.
        /// </summary>
        public bool CheckSocketInfoDisconnect()
        {
            if (this.SocketInfo == null || this.SocketInfo.SocketInfoStatus == SocketInfoStatus.Closed || this.SocketInfo.SocketInfoStatus == SocketInfoStatus.Failed)
            {
                if (this.SocketInfoDisconnectStartTime.CompareTo(DateTime.MaxValue) == 0)
                {
                    m_socketInfoDisconnectStartTime = TimeUtil.NowDateTime();
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Compares the seconds since the stamped disconnect start with the limit. It is only
        /// meaningful after CheckSocketInfoDisconnect has stamped a time.
        /// </summary>
        public bool IsSocketInfoDisconnectTimeOut(DateTime now, double timeoutLimit)
        {
            return TimeUtil.TimeSpanInSecond(SocketInfoDisconnectStartTime, now) >= timeoutLimit;
        }

        private List<ClientServerCommon.NetMessage> m_sendInAuthingNetMessageList = new List<ClientServerCommon.NetMessage>();

        public List<ClientServerCommon.NetMessage> SendInAuthingNetMessageList
        {
            get { return m_sendInAuthingNetMessageList; }
            set { m_sendInAuthingNetMessageList = value; }
        }

        private bool m_isServer;
        public bool IsServer
        {
            get{ return m_isServer; }
        }

        public void SetIsServer(bool isServer)
        {
            m_isServer = isServer;
        }

        public abstract bool OnIsAuthNetMessage(ClientServerCommon.NetMessage msg);

        /// <summary>
        /// WaitRemove is final for both auth transitions: these setters log and return instead of
        /// changing the status. Starting authing also restarts CreateTimeStamp.
        /// </summary>
        public void SetInAuthingStart()
        {
            if (NetContextStatus.WaitRemove == this.NetContextStatus)
            {
                LogUtilServer.All.Error("NetContext. Can't SetInAuthingStart for NetContext. because it's in WaitRemove. " + this.Flag);
                return;
            }
            this.m_netContextStatus = NetContextStatus.WaitAuthing;
            this.m_createTimeStamp = TimeUtil.NowDateTime();
        }
        public void SetInAuthingCompleted()
        {
            if (NetContextStatus.WaitRemove == this.NetContextStatus)
            {
                LogUtilServer.All.Error("NetContext. Can't SetInAuthingCompleted for NetContext. because it's in WaitRemove. " + this.Flag);
                return;
            }
            this.m_netContextStatus = NetContextStatus.Authed;
        }
        /// <summary>
        /// Unlike the auth setters, this applies in any status and restarts the removal clock on
        /// every call.
        /// </summary>
        public void WantToRemove(string reason)
        {
            LogUtilServer.All.Info("NetContext.WantToRemove. " + this.Flag + " reason = "+reason);
            this.m_netContextStatus = NetContextStatus.WaitRemove;
            this.m_waitRemoveReason = reason;
            this.m_waitRemoveStartTime = TimeUtil.NowDateTime();
        }
        /// <summary>
        /// Seconds are measured from the last WantToRemove call;
        /// NetContextManager.CheckRemoveNetContext uses this check.
        /// </summary>
        public bool IsWantToRemoveTimeOut(DateTime now, double timeoutLimit)
        {
            return TimeUtil.TimeSpanInSecond(WaitRemoveStartTime, now) >= timeoutLimit;
        }


        /// <summary>
        /// Needs SocketInfo to be set, because the type is looked up through its sender registry.
        /// For non-base messages, the 0 serial number is replaced when RecordSendNetMessage numbers
        /// the message.
        /// </summary>
        public void sendMessage(object msg, bool priorBeforeSendFailedMessage = false)
        {
            NetMessageCommon.MessageType type = this.GetMessageType(msg);

            ClientServerCommon.NetMessage netMessage = new ClientServerCommon.NetMessage(type, msg, 0);

            this.sendNetMessage(netMessage, priorBeforeSendFailedMessage);
        }

        /// <summary>
        /// The message is queued, optionally added to the priority list, and then numbered, so
        /// serial numbers follow enqueue order.
        /// </summary>
        public void sendNetMessage(ClientServerCommon.NetMessage netMessage, bool priorBeforeSendFailedMessage)
        {
            netMessage.SetLoadTestLogicSendTime(TimeUtil.NowDateTime());

            if (LogUtilServer.LogLevelSetting == LogLevel.DeepDebug) 
            {
                LogUtilServer.All.DeepDebug("NetContext. WaitSendMessage.Add. " + netMessage.ToString());
            }
            WaitSendMessage.Add(netMessage);

            if (priorBeforeSendFailedMessage)
            {
                this.m_priorSendMessageBeforeSendFailMessage.Add(netMessage);
            }

            RecordSendNetMessage(netMessage);//在发送之前记录的话，就可以做断线重连了
        }

        /// <summary>
        /// Builds the same wrapper as sendMessage, but without queueing, numbering or caching it.
        /// </summary>
        public ClientServerCommon.NetMessage ConvertProtobuffMsgToNetMessage(object msg)
        {
            NetMessageCommon.MessageType type = this.GetMessageType(msg);

            ClientServerCommon.NetMessage netMessage = new ClientServerCommon.NetMessage(type, msg, 0);
            return netMessage;
        }


        /// <summary>
        /// Appends the messages as they are: they get no new serial numbers and no caching, so they
        /// keep the numbers given when they were first recorded.
        /// </summary>
        public void sendCachedMessage(List<ClientServerCommon.NetMessage> netMessageList)
        {
            WaitSendMessage.AddRange(netMessageList);
        }

        public override String ToString()
        {
            return Flag;
        }

        /// <summary>
        /// Caching applies only to messages recorded while it is on; earlier messages are not added
        /// later.
        /// </summary>
        public void TurnOnCacheSendMessage()
        {
            m_isCacheSendMessage = true;
        }
        public void TurnOffCacheSendMessage()
        {
            m_isCacheSendMessage = false;
        }

        public void ClearCacheSendMessage()
        {
            LogUtilServer.All.Debug("NetContext. ClearCacheSendMessage. "+Flag);

            foreach (ClientServerCommon.NetMessage msg in CachedSendMessage)
            {
                LogUtilServer.All.DeepDebug("NetContext. CLEAR MSG in Cache Send. "+msg.ToString());
            }

            this.CachedSendMessage.Clear();
        }

        public void ClearWaitSendMessage()
        {
            LogUtilServer.All.Debug("NetContext. ClearWaitSendMessage. " + Flag);
            foreach (ClientServerCommon.NetMessage msg in WaitSendMessage)
            {
                if (LogUtilServer.LogLevelSetting == LogLevel.DeepDebug)
                {
                    LogUtilServer.All.DeepDebug("CLEAR MSG in Wait Send. " + msg.ToString());
                }
            }

            WaitSendMessage.Clear();
        }

        /// <summary>
        /// Only messages generated strictly before timeStamp are removed; one with an equal
        /// GenerateTime stays. The loop above only logs, and RemoveAll does the removal.
        /// </summary>
        public void ClearWaitSendMessageBeforeTimeStamp(DateTime timeStamp)
        {
            LogUtilServer.All.Debug("NetContext. ClearWaitSendMessageBeforeTimeStamp. timeStamp = " + timeStamp + Flag);
            foreach (ClientServerCommon.NetMessage msg in WaitSendMessage)
            {
                if (timeStamp.CompareTo(msg.GenerateTime) > 0)
                {
                    if (LogUtilServer.LogLevelSetting == LogLevel.DeepDebug)
                    {
                        LogUtilServer.All.DeepDebug("CLEAR MSG in Wait Send. " + msg.ToString());
                    }
                }
            }
            WaitSendMessage.RemoveAll(p => timeStamp.CompareTo(p.GenerateTime) > 0);
        }


        /// <summary>
        /// Throws NullReferenceException if no SocketInfo is attached.
        /// </summary>
        public NetMessageCommon.MessageType GetMessageType(object msg)
        {
            return this.SocketInfo.MessageRegisterSender.getMessageType(msg);
        }


        /// <summary>
        /// Filled from OnGetNetContextMark on first use and then kept. NetContextManager keys its
        /// map with this value, so changing it after the context is added leaves the map key stale.
        /// </summary>
        string m_mark;
        public string GetNetContextMark()
        {
            if (m_mark == null)
            {
                m_mark = OnGetNetContextMark();
            }

            return m_mark;
        }

        /// <summary>
        /// Overrides the cached mark; the prefix lets AddNetContext detect such marks.
        /// </summary>
        public void ForceSetNetContextMark(string mark)
        {
            m_mark = FORCE_MARK_PREFIX + mark;
        }
        /// <summary>
        /// Recomputes the mark from the subclass, throws if that yields null, and tells the bound
        /// socket to drop its cached mark.
        /// </summary>
        public void ResetNetContextMark()
        {
            m_mark = OnGetNetContextMark();
            if (m_mark == null)
            {
                throw new Exception("Reset Mark Failed.");
            }
            if (this.SocketInfo != null)
            {
                this.SocketInfo.ResetBindNetContextMarkCache();
            }
        }


        /// <summary>
        /// Attaching a socket clears the disconnect stamp; passing null keeps any existing stamp.
        /// </summary>
        public void SetSocketInfo(SocketInfo socketInfo)
        {
            this.m_socketInfo = socketInfo;
            if (socketInfo != null)
            {
                this.m_socketInfoDisconnectStartTime = DateTime.MaxValue;
            }
        }


        public abstract void OnBeforeCheckNetContextWaitSendMessage();
    }
}
