/*
 * Holds the per-connection state that worker threads share: the socket, its receive buffer, queues
 * of messages to receive and send, the bound NetContext, heartbeat times and a status.
 * BindNetContext moves the status from NotConnect to Working, WantToClose sets WaitClose,
 * SetFailed sets Failed and close() sets Closed. Threads of different selector types take turns on
 * a connection. Occupied marks it as taken, and UnOccupied stamps a per-type time that the
 * manager's select compares against OccupiedIntervalTime as a cooldown. Selected and the per-type
 * counters record how recently each selector type picked the connection. The static
 * OnReceiveBuffToNetMessages turns received bytes into NetMessages and updates the heartbeat
 * fields on the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using LogUtil;
using System.Runtime.InteropServices;
using System.Threading;
using ClientServerCommon;
using NetMessageCommon;
using IOCP.Server;

namespace ServerCommon
{
    public class SocketInfo
    {
        /// <summary>
        /// Type of the thread that last occupied this connection. UnOccupied uses it as the index
        /// of the slot to stamp, so it stamps whatever type the most recent Occupied call recorded.
        /// Before any Occupied call it is LogicProcesser.
        /// </summary>
        private SocketInfoSelectorType m_lastOccupiedSocketInfoSelectorType = SocketInfoSelectorType.LogicProcesser;
        /// <summary>
        /// Thread id of the last occupier, or -1 if the connection has never been occupied. select
        /// reads it to log a thread that meets a connection it already holds.
        /// </summary>
        private int m_lastOccupiedThreadId = -1;

        private SocketInfoManager m_socketInfoManagerRef;
        /// <summary>
        /// manager引用
        /// </summary>
        public SocketInfoManager SocketInfoManagerRef
        {
            get { return m_socketInfoManagerRef; }
            set { m_socketInfoManagerRef = value; }
        }

        private ClientServerCommon.SocketConnectorService m_socketConnectorServiceRef;
        /// <summary>
        /// sockerConnector引用
        /// </summary>
        public ClientServerCommon.SocketConnectorService SocketConnectorServiceRef
        {
            get { return m_socketConnectorServiceRef; }
            set { m_socketConnectorServiceRef = value; }
        }

        /// <summary>
        /// 当前连接Socket
        /// </summary>
        public Socket socket = null;

        private IOCP.Server.AsyncUserToken m_asyncUserTokenRef;

        public IOCP.Server.AsyncUserToken AsyncUserTokenRef
        {
            get { return m_asyncUserTokenRef; }
        }

        private SocketInfoStatus m_socketInfoStatus = SocketInfoStatus.NotConnect;

        /// <summary>
        /// SocketInfo分类
        /// </summary>
        public SocketInfoStatus SocketInfoStatus
        {
            get { return m_socketInfoStatus; }
        }

        private bool occupied = false;

        /// <summary>
        /// 这个变量只用于快速的不精确的检查是否被占用。判断时直接读。
        /// </summary>
        public int IsOccupiedFastOnlyRead = 0;

        /// <summary>
        /// Written on each Occupied call with the fast clock value.
        /// </summary>
        private DateTime m_startOccupiedTime;

        public bool IsOccupied
        {
            get { return occupied; }
        }

        public SocketInfoSelectorType LastOccupiedSocketInfoSelectorType
        {
            get { return m_lastOccupiedSocketInfoSelectorType; }
        }

        public int LastOccupiedThreadId
        {
            get { return m_lastOccupiedThreadId; }
        }

        /// <summary>
        /// Takes no lock of its own. The manager calls it inside ClientSocketListLock from both
        /// select and NewSelect. The type, thread and start time are written before the flags, and
        /// the int mirror is set last so that NewSelect can test it as 1 or 0.
        /// </summary>
        public void Occupied(SocketInfoSelectorType t, int threadId)
        {
            this.m_startOccupiedTime = TimeUtil.NowDateTimeFastOnlyRead;
            m_lastOccupiedSocketInfoSelectorType = t;
            m_lastOccupiedThreadId = threadId;
            this.occupied = true;
            this.IsOccupiedFastOnlyRead = this.occupied ? 1 : 0;
        }

        /// <summary>
        /// Stamps the time in milliseconds in the slot of the type that last occupied the
        /// connection. select and NewSelect then skip this connection for that type until the
        /// occupied interval has passed. Other types' slots are left unchanged.
        /// </summary>
        public void UnOccupied()
        {
            this.occupied = false;
            m_lastUnoccupiedTimeTicks[(int)m_lastOccupiedSocketInfoSelectorType] = TimeUtil.NowMilliSecondsFast;
            this.IsOccupiedFastOnlyRead = this.occupied ? 1 : 0;
        }

        private string m_flag = null;
        /// <summary>
        /// The endpoint text is cached only once the socket is connected. While it is not
        /// connected, a placeholder with "?" is returned on every call and nothing is cached, so a
        /// later call after connecting still builds the real text. Once cached, the text survives
        /// close() setting socket to null, so log lines written after close still show the
        /// endpoints.
        /// </summary>
        public string flag
        {
            get
            {
                if (m_flag == null)
                {
                    if (socket != null && socket.Connected)
                    {
                        m_flag = String.Format("[ socket L:{0}({1}) <-> R:{2}({3}) ] ",
                            socket.LocalEndPoint.ToString(), "C",
                            socket.RemoteEndPoint.ToString(), "S");
                        return m_flag;
                    }
                    else
                    {
                        return String.Format("[ socket L:{0}({1}) <-> R:{2}({3}) ] ",
                            "?", "C",
                            "?", "S");
                    }
                }
                else
                {
                    return m_flag;
                }
            }
        }

        /// <summary>
        /// Holds a reference to the last buffer handed to OnReceiveBuffToNetMessages, not a copy.
        /// </summary>
        public byte[] m_receiveBuffForSocket = null;
        /// <summary>
        /// Passed by ref to NetTools.writeTempReceiveBuff, so that call may replace it. close()
        /// sets it to null.
        /// </summary>
        public MemoryStream tempReceiveStream = null;
        public int wantToRecevieBodyLength = 0;

        /// <summary>
        /// 类别
        /// </summary>
        public SocketInfoType socketInfoType;

        /// <summary>
        /// 连接时间
        /// 目前没用
        /// </summary>
        public DateTime connectTime;

        /// <summary>
        /// Grows by the received byte count on each OnReceiveBuffToNetMessages call.
        /// </summary>
        public long receiveTotalLength = 0;
        public long sendTotalLength = 0;

        /// <summary>
        /// Set to the current time in the constructor and on each received NET_HEART_BEAT. For a
        /// Client connection with an empty send queue, the manager's CanSelected selects it for the
        /// Sender only once more than HeartBeatIntervalTime seconds have passed since this value.
        /// </summary>
        public DateTime lastHeartBeatTime;

        /// <summary>
        /// Cleared when a NET_HEART_BEAT_FEEDBACK message arrives in OnReceiveBuffToNetMessages.
        /// </summary>
        public bool waitLastHeartBeatReturn = false;

        /// <summary>
        /// 即将关闭socket
        /// </summary>
        public DateTime wantToCloseTime;
        /// <summary>
        /// 即将关闭socket的理由
        /// </summary>
        public string wantToCloseReason;


        /// <summary>
        /// 分环线程中的counter，用于控制每次不偏重某个线程
        /// </summary>
        public int[] m_selectorCount = new int[Enum.GetNames(typeof(SocketInfoSelectorType)).Length];

        /// <summary>
        /// Time of the last Selected call for each selector type, indexed by (int)type.
        /// SelectorCheckByLastCheckTime and the average-interval log both read it.
        /// </summary>
        public DateTime[] m_lastSelectorCheckTime = new DateTime[Enum.GetNames(typeof(SocketInfoSelectorType)).Length];

        /// <summary>
        /// When false, SelectorCheckByLastCheckTime returns true without looking at times.
        /// </summary>
        public bool needCheckLastTime = true;

        /// <summary>
        /// One counter per selector type, indexed by (int)type. Selected raises every counter by
        /// one and resets the chosen type's counter to 0, so a higher value means that type waited
        /// longer. NewSelect also resets the taken type's counter to 0.
        /// </summary>
        private int[] m_socketSelectorTypeCounter = new int[Enum.GetNames(typeof(SocketInfoSelectorType)).Length];

        /// <summary>
        /// Cap for the largest counter in SelectorCheckByTypeCounter: twice the number of selector
        /// types. For example, with four types the cap is 8.
        /// </summary>
        public readonly int SOCKET_SELECTOR_TYPE_COUNTER_MAX_VALUE = Enum.GetNames(typeof(SocketInfoSelectorType)).Length * 2;

        /// <summary>
        /// Together with the next field, gathers the number of Selected calls and their summed
        /// intervals for a periodic average log.
        /// </summary>
        private int m_selectedCount = 0;
        private double m_accumulativeIntervalTime = 0;

        public int[] SocketSelectorTypeCounter
        {
            get { return m_socketSelectorTypeCounter; }
        }

        /// <summary>
        /// A new Guid for each instance. WantToClose writes it to the log so that connections
        /// sharing an endpoint text can be told apart.
        /// </summary>
        private System.Guid m_guid = Guid.NewGuid();
        public System.Guid Guid
        {
            get { return m_guid; }
        }

        /// <summary>
        /// Filled at bind time and by ResetBindNetContextMarkCache. UnBindNetContext leaves it as
        /// it is, so the last mark stays readable after unbinding.
        /// </summary>
        private string m_bindNetContextMarkCache;
        public string BindNetContextMarkCache
        {
            get { return m_bindNetContextMarkCache; }
        }

        /// <summary>
        /// 解绑的原因是因为重连了
        /// </summary>
        private bool m_UnBindByReconnect = false;
        /// <summary>
        /// Set only when a Server-type connection unbinds a context it still holds. A Client unbind
        /// never changes it.
        /// </summary>
        public bool UnBindByReconnect
        {
            get { return m_UnBindByReconnect; }
        }

        private LockQueue<NetMessage> m_receiveMessageQ = new LockQueue<NetMessage>();
        public LockQueue<NetMessage> ReceiveMessageQ
        {
            get { return m_receiveMessageQ; }
        }

        /// <summary>
        /// Filled by SendMessageQEnqueue, including the messages that
        /// CheckNetContextWaitSendMessage moves over from the NetContext.
        /// </summary>
        private LockQueue<NetMessage> m_sendMessageQ = new LockQueue<NetMessage>();
        public LockQueue<NetMessage> SendMessageQ
        {
            get { return m_sendMessageQ; }
        }

        private NetMessageCommon.NetChannel m_netChannel;
        public NetMessageCommon.NetChannel NetChannel
        {
            get { return m_netChannel; }
            set { m_netChannel = value; }
        }

        private NetContext m_netContext;
        public NetContext NetContext
        {
            get { return m_netContext; }
        }

        private static int m_receiveMessageCount = 0;

        private static long m_receiveMessageSize = 0;

        /// <summary>
        /// 消息注册器
        /// </summary>
        private ClientServerCommon.MessageRegister m_messageRegisterRecevier;
        /// <summary>
        /// 消息注册器
        /// </summary>
        private ClientServerCommon.MessageRegister m_messageRegisterSender;
        public ClientServerCommon.MessageRegister MessageRegisterRecevier
        {
            get { return m_messageRegisterRecevier; }
            set { m_messageRegisterRecevier = value; }
        }
        public ClientServerCommon.MessageRegister MessageRegisterSender
        {
            get { return m_messageRegisterSender; }
            set { m_messageRegisterSender = value; }
        }

        /// <summary>
        /// 该条链接的心跳间隔
        /// </summary>
        private double m_heartBeatIntervalTime = SocketConstant.HeartBeatIntervalTime;
        public double HeartBeatIntervalTime
        {
            get { return m_heartBeatIntervalTime; }
        }

        /// <summary>
        /// Last UnOccupied time per selector type, indexed by (int)type, in the milliseconds of
        /// TimeUtil.NowMilliSecondsFast. The constructor starts every slot at
        /// TimeUtil.MinValue.Ticks.
        /// </summary>
        private long[] m_lastUnoccupiedTimeTicks;

        /// <summary>
        /// Zero until SetOccupiedIntervalTime is called. With 0, the cooldown test in the manager's
        /// select (now minus stamp less than 0) does not hold the connection back, as long as the
        /// clock has not gone backwards.
        /// </summary>
        private int m_occupiedIntervalTime;

        public long[] LastUnoccupiedTimeTicks
        {
            get { return m_lastUnoccupiedTimeTicks; }
        }

        public int OccupiedIntervalTime
        {
            get { return m_occupiedIntervalTime; }
        }

        /// <summary>
        /// All per-type arrays are sized by the number of enum names and indexed by (int)type, so
        /// the enum values must run from 0 to count minus 1. Field initializers, including
        /// m_netMessageStatistics declared further down, run before this body, so the dictionary
        /// already exists here. Setting lastHeartBeatTime to now keeps a new Client connection from
        /// counting as due for a heartbeat at once.
        /// </summary>
        public SocketInfo()
        {
            for (int i = 0; i < m_lastSelectorCheckTime.Length; i++)
            {
                m_lastSelectorCheckTime[i] = TimeUtil.NowDateTimeFast;
                m_socketSelectorTypeCounter[i] = 0;
            }

            this.lastHeartBeatTime = TimeUtil.NowDateTimeFast;

            foreach (SocketInfoSelectorType type in Enum.GetValues(typeof(SocketInfoSelectorType)))
            {
                // One statistics entry per selector type, so the dictionary lookups in the
                // NetMessageStatistics methods find every defined type.
                m_netMessageStatistics.Add(type, new NetMessageStatistics());
            }

            m_lastUnoccupiedTimeTicks = new long[Enum.GetValues(typeof(SocketInfoSelectorType)).Length];
            for (int i = 0; i < Enum.GetValues(typeof(SocketInfoSelectorType)).Length; i++)
            {
                m_lastUnoccupiedTimeTicks[i] = TimeUtil.MinValue.Ticks;
            }
        }

        /// <summary>
        /// Shows the endpoint text, then the channel, then the context mark, or "Unknown" when no
        /// context is bound or its mark is null.
        /// </summary>
        public string DetailFlag
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(this.flag);
                sb.Append("[C:");
                sb.Append(this.NetChannel);
                sb.Append(" M:");
                if (this.NetContext != null
                    && this.NetContext.GetNetContextMark() != null)
                {
                    sb.Append(this.NetContext.GetNetContextMark());
                }
                else
                {
                    sb.Append("Unknown");
                }
                sb.Append("]");
                return sb.ToString();
            }
        }

        /// <summary>
        /// 设置socketInfoStatus状态为失败
        /// </summary>
        public void SetFailed()
        {
            // Sets Failed whatever the current status is, even Closed.
            m_socketInfoStatus = SocketInfoStatus.Failed;
        }

        /// <summary>
        /// 设置socketInfoStatus状态为即将关闭
        /// </summary>
        public void WantToClose(string _wantToCloseReason)
        {
            // Only the first request made while NotConnect or Working stores the time and reason.
            // Later calls only log, so the first reason and its time are kept, and
            // isOverCloseDelayTime counts from that first request.
            if (this.SocketInfoStatus == SocketInfoStatus.WaitClose
                || this.SocketInfoStatus == SocketInfoStatus.Closed
                || this.SocketInfoStatus == SocketInfoStatus.Failed
            )
            {
                LogUtilServer.All.Info(flag + " " + Guid + " WantToClose reason = " + _wantToCloseReason + ". but socket already want to close or closed before.");
                return;
            }
            m_socketInfoStatus = SocketInfoStatus.WaitClose;
            wantToCloseTime = TimeUtil.NowDateTimeFast;
            wantToCloseReason = _wantToCloseReason;
            LogUtilServer.All.Info(flag + " " + Guid + " WantToClose reason = " + _wantToCloseReason);
        }

        /// <summary>
        /// True once more than 10 seconds have passed since wantToCloseTime. If WantToClose was
        /// never called, wantToCloseTime is the default DateTime and the result is true.
        /// </summary>
        public bool isOverCloseDelayTime()
        {
            if ((TimeUtil.NowDateTimeFast - wantToCloseTime).TotalSeconds > 10)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shutdown runs only on a connected socket; Close runs in both cases. The finally block
        /// clears the socket, sets Closed and drops the context even if Shutdown or Close throws. A
        /// second call finds socket null, so the exception is caught and logged and the same
        /// finally runs again. The final log uses flag, which is the cached text or the "?"
        /// placeholder.
        /// </summary>
        public void close()
        {
            try
            {
                if (socket.Connected)
                {
                    socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                }
                else
                {
                    LogUtilServer.All.Info(flag + "socket has been shutdown. can't shutdown again.");
                }
                socket.Close();
            }
            catch (Exception ex)
            {
                LogUtilServer.All.Error("Throw on close socket : " + ex.Message, ex);
            }
            finally
            {
                socket = null;
                m_socketInfoStatus = SocketInfoStatus.Closed;
                m_netContext = null;
            }
            this.tempReceiveStream = null;

            LogUtilServer.All.Info(flag + "<==== shutdown socket. real. ");
        }

        /// <summary>
        /// Links both ways: the context is given this SocketInfo, and this object stores the
        /// context and caches its mark. Only NotConnect is moved to Working, so binding a
        /// connection that is already WaitClose, Failed or Closed does not revive it.
        /// </summary>
        public void BindNetContext(NetContext netContext, bool isServer, string reason)
        {
            this.m_netContext = netContext;
            this.m_netContext.SetSocketInfo(this);
            this.m_netContext.SetIsServer(isServer);
            this.m_bindNetContextMarkCache = this.m_netContext.GetNetContextMark();
            if (isServer)
            {
                this.socketInfoType = SocketInfoType.Server;
            }
            else
            {
                this.socketInfoType = SocketInfoType.Client;
            }
            if (this.SocketInfoStatus == SocketInfoStatus.NotConnect)
            {
                m_socketInfoStatus = SocketInfoStatus.Working;
            }
            LogUtilServer.All.Info(" BindNetContext flag = " + flag + " netContext = " + m_netContext.ToString() + " reason = " + reason);
        }
        public void UnBindNetContext(bool unBindByReconnect)
        {
            // Read once: the release worker's close() may clear m_netContext meanwhile, when a
            // reconnect binds the context while its old connection is being released.
            NetContext netContext = this.m_netContext;
            // A Client connection logs and drops its context link even when no context is bound. A
            // Server connection acts only if a context is bound.
            if (this.socketInfoType == SocketInfoType.Client)
            {
                if (netContext != null)
                {
                    netContext.SetSocketInfo(null);
                    this.m_netContext = null;
                }
                LogUtilServer.All.Info(flag + " UnBindNetContext netContext = null. socketType == SocketType.Client");
            }
            else if (netContext != null)
            {
                LogUtilServer.All.Info(flag + " UnBindNetContext netContext = " + netContext.ToString());
                netContext.SetSocketInfo(null);
                this.m_netContext = null;
                m_UnBindByReconnect = unBindByReconnect;
            }
        }
        /// <summary>
        /// Keeps the old cached mark when no context is bound.
        /// </summary>
        public void ResetBindNetContextMarkCache()
        {
            if (this.NetContext != null)
            {
                this.m_bindNetContextMarkCache = this.NetContext.GetNetContextMark();
            }
        }

        /// <summary>
        /// 获取socket链接的远端IPAddress
        /// </summary>
        /// <returns></returns>
        public System.Net.IPAddress GetRemoteIPAddress()
        {
            // Casts RemoteEndPoint to IPEndPoint. This throws once close() has set socket to null.
            return ((System.Net.IPEndPoint)socket.RemoteEndPoint).Address;
        }
        /// <summary>
        /// 获取socket链接的远端port
        /// </summary>
        /// <returns></returns>
        public int GetRemotePort()
        {
            return ((System.Net.IPEndPoint)socket.RemoteEndPoint).Port;
        }

        /// <summary>
        /// Moves messages that the NetContext kept while no socket could send them into this
        /// connection's SendMessageQ. OnBeforeCheckNetContextWaitSendMessage runs first, the
        /// messages are queued in the order the collection lists them, and the collection is then
        /// cleared. Nothing happens when no context is bound or its list is empty.
        /// </summary>
        public void CheckNetContextWaitSendMessage()
        {
            //先处理addPool时或session销毁时未能发送的消息，这里处理是因为总共只有两个线程
            if (this.socketInfoType == SocketInfoType.Client && this.NetContext == null)
            {
                LogUtilServer.All.Info("socketType == SocketType.Client && NetContext == null.  CheckNetContextWaitSendMessage no useful. ");
            }
            else
            {
                if (this.NetContext != null)
                {
                    if (this.NetContext.WaitSendMessage.Count > 0)
                    {
                        this.NetContext.OnBeforeCheckNetContextWaitSendMessage();
                        foreach (NetMessage msg in this.NetContext.WaitSendMessage)
                        {
                            this.SendMessageQEnqueue(msg);
                            LogUtilServer.All.DeepDebug(flag + " add NetContext.WaitSendMessage to socketInfo.SendMessageQ. msg.MessageId = " + msg.MessageId + " " + msg.Guid);
                        }

                        this.NetContext.WaitSendMessage.Clear();
                    }
                }
            }
        }


        public void SendMessageQEnqueue(NetMessage msg)
        {
            if (msg.LoadTestLogicSendTime == DateTime.MinValue)
            {//这个判断是防止断线重发时也会修改发送时间
                msg.SetLoadTestLogicSendTime(TimeUtil.NowDateTimeFast);
            }
            // LockQueue is used, so threads can add to the queue without taking the manager's list
            // lock.
            this.SendMessageQ.Enqueue(msg);
        }

        /// <summary>
        /// 设置该链接的心跳间隔
        /// </summary>
        /// <param name="heartBeatIntervalTime"></param>
        public void SetHeartBeatIntervalTime(double heartBeatIntervalTime)
        {
            m_heartBeatIntervalTime = heartBeatIntervalTime;
        }

        /// <summary>
        /// SocketInfoManager.select reads this value through OccupiedIntervalTime as the cooldown
        /// in milliseconds after UnOccupied.
        /// </summary>
        public void SetOccupiedIntervalTime(int occupiedIntervalTime)
        {
            m_occupiedIntervalTime = occupiedIntervalTime;
        }

        public void SetAsyncUserToken(IOCP.Server.AsyncUserToken asyncUserToken)
        {
            this.m_asyncUserTokenRef = asyncUserToken;
        }

        /// <summary>
        /// Static, and writes through the SocketInfo passed in. The buffer reference and the byte
        /// count are recorded, then the bytes go to NetTools.writeTempReceiveBuff with the
        /// connection's tempReceiveStream (by ref) and the register's ProbuffRegister, which
        /// returns the parsed messages. Every message from one call gets the same receive time. The
        /// loop then refreshes lastHeartBeatTime on NET_HEART_BEAT, and on NET_HEART_BEAT_FEEDBACK
        /// it writes the receive time into the payload and clears waitLastHeartBeatReturn.
        /// </summary>
        public static List<NetMessage> OnReceiveBuffToNetMessages(SocketInfo socketInfo, byte[] receiveBuffForSocket, int receiveNumber, ClientServerCommon.MessageRegister messageRegister)
        {
            socketInfo.m_receiveBuffForSocket = receiveBuffForSocket;

            socketInfo.receiveTotalLength += receiveNumber;
            LogUtilServer.All.Debug(socketInfo.flag + " receive ... size " + receiveNumber);

            List<NetMessage> retNetMessageList = ClientServerCommon.NetTools.writeTempReceiveBuff(socketInfo.m_receiveBuffForSocket, receiveNumber, ref socketInfo.tempReceiveStream, socketInfo.flag, messageRegister.ProbuffRegister);
            //处理心跳问题
            DateTime recvTime = TimeUtil.NowDateTimeFast;
            foreach (NetMessage netMessage in retNetMessageList)
            {
                netMessage.SetLoadTestSocketRecvTime(recvTime);
                // Builds the detail text only at Trace or Debug level, so other levels skip the
                // string work.
                if (LogUtilServer.LogLevelSetting == NetMessageCommon.LogLevel.Trace || LogUtilServer.LogLevelSetting == NetMessageCommon.LogLevel.Debug)
                {
                    LogUtilServer.All.Debug("RECV MSG. " + socketInfo.DetailFlag + " " + netMessage.ToString());
                }

                if (netMessage.MessageId == NetMessageCommon.MessageType.NET_HEART_BEAT)
                {//客户端发来的心跳
                    socketInfo.lastHeartBeatTime = TimeUtil.NowDateTimeFast;
                }

                if (netMessage.MessageId == NetMessageCommon.MessageType.NET_HEART_BEAT_FEEDBACK)
                {//服务器返回的心跳
                    NetHeartBeatFeedback netHeartBeatFeedback = netMessage.ProbuffObject as NetHeartBeatFeedback;
                    netHeartBeatFeedback.returnTimeStamp = TimeUtil.DateTimeToString(recvTime);
                    socketInfo.waitLastHeartBeatReturn = false;
                }
            }
            return retNetMessageList;
        }
        public static void OnAcceptSocket(SocketInfo socketInfo, SocketListenService socketListenService, Socket clientSocket)
        {
            // Forwards the accepted socket to the listen service.
            socketListenService.OnAcceptSocket(clientSocket);
        }

        /// <summary>
        /// Keyed by selector type. The constructor adds one entry per type, so the indexer lookups
        /// below find every defined type.
        /// </summary>
        public Dictionary<NetMessageCommon.SocketInfoSelectorType, NetMessageStatistics> m_netMessageStatistics = new Dictionary<SocketInfoSelectorType, NetMessageStatistics>();

        //记录消息数
        public void NetMessageStatisticsRecord(NetMessageCommon.SocketInfoSelectorType socketInfoSelectorType, NetMessageCommon.MessageType messageType)
        {
            m_netMessageStatistics[socketInfoSelectorType].Record(messageType);
        }
        //获取这个消息1s的数量
        public int NetMessageStatisticsCountInSecond(NetMessageCommon.SocketInfoSelectorType socketInfoSelectorType, NetMessageCommon.MessageType messageType)
        {
            return m_netMessageStatistics[socketInfoSelectorType].CountInSecond(messageType);
        }
        //是否还有超时
        public bool NetMessageStatisticsHasOverReceiveFrequencyLimit(int limit, out MessageType messageType)
        {
            // Checks only the Receiver statistics. messageType is set by that call.
            return m_netMessageStatistics[SocketInfoSelectorType.Receiver].HasOverReceiveFrequencyLimit(limit, out messageType);
        }
        public void SetSelectorCounterValue(NetMessageCommon.SocketInfoSelectorType socketSelectorType, int counterValue)
        {
            m_socketSelectorTypeCounter[(int)socketSelectorType] = counterValue;
        }
        /// <summary>
        /// False when the last Selected call for this type was at most 0.001 seconds (1 ms) ago;
        /// otherwise true.
        /// </summary>
        public bool SelectorCheckByLastCheckTime(NetMessageCommon.SocketInfoSelectorType socketSelectorType)
        {
            if (!needCheckLastTime)
            {
                return true;
            }
            if (TimeUtil.TimeSpanInSecond(m_lastSelectorCheckTime[(int)socketSelectorType], TimeUtil.NowDateTimeFast) <= 0.001f)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Finds the type with the highest counter; on a tie the lowest index wins. If that is the
        /// requested type it returns true. Otherwise it raises the requested type's counter and
        /// caps the highest one. Example: with counters [3,1,0,0], asking for type 1 finds index 0,
        /// sets counter[1] to 2 and returns false, while asking for type 0 returns true.
        /// </summary>
        public bool SelectorCheckByTypeCounter(NetMessageCommon.SocketInfoSelectorType socketSelectorType)
        {//确保最久没有被check的在当前socketSelectorType上有优先执行权
            int maxValue = -1;
            int maxValueIndex = 0;
            for (int i = 0; i < m_socketSelectorTypeCounter.Length; i++)
            {
                if (m_socketSelectorTypeCounter[i] > maxValue)
                {
                    maxValue = m_socketSelectorTypeCounter[i];
                    maxValueIndex = i;
                }
            }
            if (maxValueIndex == (int)socketSelectorType)
            {
                return true;
            }
            else
            {
                m_socketSelectorTypeCounter[(int)socketSelectorType]++;
                if (m_socketSelectorTypeCounter[maxValueIndex] > SOCKET_SELECTOR_TYPE_COUNTER_MAX_VALUE)
                {
                    m_socketSelectorTypeCounter[maxValueIndex] = SOCKET_SELECTOR_TYPE_COUNTER_MAX_VALUE;
                }
                return false;
            }
        }

        /// <summary>
        /// Every counter goes up by one and the chosen one goes back to 0. For example, [0,2,5]
        /// with type 2 chosen becomes [1,3,0]. The time since this type's last selection is added
        /// to a running total, and on the 300001st call the average in milliseconds is logged and
        /// both totals restart.
        /// </summary>
        public void Selected(NetMessageCommon.SocketInfoSelectorType socketSelectorType)
        {
            for (int i = 0; i < m_socketSelectorTypeCounter.Length; i++)
            {
                m_socketSelectorTypeCounter[i] += 1;
            }
            m_socketSelectorTypeCounter[(int)socketSelectorType] = 0;

            DateTime curTime = TimeUtil.NowDateTimeFast;
            double intervalTime = TimeUtil.TimeSpanInSecond(m_lastSelectorCheckTime[(int)socketSelectorType], curTime);
            m_lastSelectorCheckTime[(int)socketSelectorType] = curTime;

            m_selectedCount++;
            m_accumulativeIntervalTime += intervalTime;
            if (m_selectedCount > 300000)
            {
                LogUtilServer.All.Debug("SocketInfo Selected. " + flag + " socketSelectorType = " + socketSelectorType + " avgIntervalTime = " + m_accumulativeIntervalTime * 1000 / m_selectedCount);
                m_selectedCount = 0;
                m_accumulativeIntervalTime = 0;
            }
        }

        public ManualResetEvent SocketConnectTimeoutObject = new ManualResetEvent(false);

        public bool SocketConnectSuccess = false;

        public bool hasForceSendRemain = false;
    }
}
