/*
 * Manages outgoing TCP client connections. Callers queue a named target with AddConnect, and
 * OnRun, the service's run step, dials each queued context whose reconnect interval has passed. A
 * dial resolves the domain and tries each address in turn with a bounded wait. On success it
 * registers the new SocketInfo with SocketInfoManager and queues the context's first auth message.
 * RebindThenConnectCompleted later moves a waiting context into NetContextManager and marks its
 * auth completed, and OnRun re-queues any bound context whose socket is gone or failed when auto
 * reconnect is on. Registers must be set before OnStart, and channel, buffer sizes and heartbeat
 * before the first dial.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using ServerCommon;
using NetMessageCommon;

namespace ClientServerCommon {
  public class SocketConnectorService: XService {
    /// <summary>
    /// SOCKET_CONNECT_SUCESS and SOCKET_CONNECT_FAILED are the only values ConnectByIp stores in
    /// m_lastError, so callers compare what GetLastError returns against these two.
    /// </summary>
    public const string SOCKET_CONNECT_SUCESS = "SOCKET_CONNECT_SUCESS";
    public const string SOCKET_CONNECT_FAILED = "SOCKET_CONNECT_FAILED";

    /// <summary>
    /// The three workers share SocketInfoManager and are started in OnStart; the receiver and the
    /// sender each also get one of the two message registers.
    /// </summary>
    SocketReceiver socketRecevier = new SocketReceiver();
    SocketSender socketSender = new SocketSender();
    SocketRelease socketRelease = new SocketRelease();

    IOCP.Server.AsyncIOCPController m_asyncIOCPController;

    /// <summary>
    /// Buffer sizes are copied onto each socket in OnConnectSocket, so SetBufferSize affects only
    /// sockets created after the call.
    /// </summary>
    int m_receiveBufferSize = SocketParam.RECEIVE_BUFF_LEN;
    int m_sendBufferSize = SocketParam.SEND_BUFF_LEN;

    MessageRegister messageRegisterRecevier;
    MessageRegister messageRegisterSender;

    NetChannel m_netChannel;

    NetContextSocketConnector m_netContextSocketConnector;

    /// <summary>
    /// Template of auth-phase message types. AddConnect copies its current contents into each new
    /// context, so types added later don't reach contexts already queued.
    /// </summary>
    List<MessageType> m_authingMessageTypesForNetContextSocketConnector = new List<MessageType>();

    SocketInfoManager m_socketInfoManager = new SocketInfoManager();
    NetContextManager m_netContextManager = new NetContextManager();

    /// <summary>
    /// The heartbeat interval goes to the receiver in OnStart and to each SocketInfo in
    /// OnConnectSocket. The occupied interval goes to each SocketInfo and, through
    /// SetOccupiedIntervalTime, to SocketInfoManager.
    /// </summary>
    double m_heartBeatIntervalTime = SocketConstant.HeartBeatIntervalTime;
    int m_occupiedIntervalTime = SocketConstant.OccupiedIntervalTime;

    /// <summary>
    /// Holds contexts created by AddConnect that are not yet bound into NetContextManager. The list
    /// object itself is the lock shared by OnRun and RebindThenConnectCompleted.
    /// </summary>
    public List<NetContext> m_waitAuthingNetContextList = new List<NetContext>();

    string m_lastError;

    #region
    /// <summary>
    /// Per-address connect wait in milliseconds. Connect tries addresses one after another on the
    /// caller's thread, so a domain with three unresponsive addresses blocks OnRun for about 15
    /// seconds.
    /// </summary>
    int timeoutMSec = 5000;

    #endregion

    public SocketReceiver SocketRecevier { get { return this.socketRecevier; } }
    public SocketSender SocketSender { get { return this.socketSender; } }

    public int ReceiveBufferSize { get { return m_receiveBufferSize; } }
    public int SendBufferSize { get { return m_sendBufferSize; } }

    public NetChannel NetChannel { get { return m_netChannel; } }
    public NetContextSocketConnector NetContextSocketConnector { get { return m_netContextSocketConnector; } }

    public SocketInfoManager SocketInfoManager { get { return m_socketInfoManager; } }
    public NetContextManager NetContextManager { get { return m_netContextManager; } }

    public double HeartBeatIntervalTime { get { return m_heartBeatIntervalTime; } }
    public int OccupiedIntervalTime { get { return m_occupiedIntervalTime; } }

    public List<NetContext> WaitAuthingNetContextList { get { return m_waitAuthingNetContextList; } }

    /// <summary>
    /// Reads and clears, so a second call after a connect returns null until ConnectByIp records a
    /// new value.
    /// </summary>
    public string GetLastError() {
      string result = m_lastError;
      m_lastError = null;
      return result;
    }

    public void SetBufferSize(int receive, int send) {
      this.m_receiveBufferSize = receive;
      this.m_sendBufferSize = send;
    }

    /// <summary>
    /// Both registers are passed to the workers in OnStart and to each SocketInfo in
    /// OnConnectSocket, so this must be called before OnStart.
    /// </summary>
    public void SetMessageRegister(MessageRegister recevier, MessageRegister sender) {
      this.messageRegisterRecevier = recevier;
      this.messageRegisterSender = sender;
    }

    /// <summary>
    /// The channel is attached to each SocketInfo in OnConnectSocket, so contexts that are already
    /// connected keep the one they got.
    /// </summary>
    public void SetNetChannel(NetChannel netChannel) {
      this.m_netChannel = netChannel;
    }

    public void SetNetContextSocketConnector(NetContextSocketConnector netContextSocketConnector) {
      this.m_netContextSocketConnector = netContextSocketConnector;
    }

    public void AddAuthingMessageType(MessageType messageType) {
      m_authingMessageTypesForNetContextSocketConnector.Add(messageType);
    }

    /// <summary>
    /// Queues a new unbound context for OnRun to dial. A mark that is already waiting is ignored,
    /// which keeps OnRun's re-queue step from adding duplicates while a reconnect is pending. Marks
    /// present only in NetContextManager are not checked here.
    /// </summary>
    public void AddConnect(string netContextMark, string domain, int port, bool needAutoReconnect, object firstMessage) {
      NetContext findNetContext = WaitAuthingNetContextList.Find(p => p.GetNetContextMark().Equals(netContextMark));
      if (findNetContext != null) {
        LogUtilServer.All.Info("Has in WaitAuthingNetContextList. " + findNetContext.Flag);
        return;
      }
      NetContextSocketConnector netContext = new NetContextSocketConnector();
      netContext.SetClientMark(netContextMark);
      netContext.SetServerDomainAndPort(domain, port);
      netContext.SetNeedAutoReconnect(needAutoReconnect);
      netContext.SetFirstAuthMessage(firstMessage);
      foreach (var v in m_authingMessageTypesForNetContextSocketConnector) {
        netContext.AddAuthingMessageType(v);
      }
      WaitAuthingNetContextList.Add(netContext);
      LogUtilServer.All.Info("AddConnect. " + netContextMark + " domain = " + domain + " port = " + port + " needAutoReconnect = " + needAutoReconnect);

    }

    /// <summary>
    /// On success, registers the socket, queues the first auth message on it and resets the failure
    /// count. On failure, a context without auto reconnect is handed to WantToRemove. Every failure
    /// also raises the count and stamps LastConnectTime, so OnRun waits ReconnectIntervalLimit
    /// seconds before the next try.
    /// </summary>
    bool Connect(NetContextSocketConnector netContext) {
      SocketInfo socketInfo;
      if (Connect(netContext, netContext.Domain, netContext.ServerPort, out socketInfo)) {
        SocketInfoManager.Add(socketInfo);
        MessageType messageType = netContext.GetMessageType(netContext.FirstAuthMessage);
        NetMessage netMessage = new NetMessage(messageType, netContext.FirstAuthMessage, 0);
        socketInfo.SendMessageQEnqueue(netMessage);
        netContext.SetInAuthingStart();
        netContext.ResetReconnectFailedCount();
        return true;
      }
      if (!netContext.NeedAutoReconnect) {
        netContext.WantToRemove(SOCKET_CONNECT_FAILED);
      }
      netContext.IncreaseReconnectFailedCount();
      netContext.LastConnectTime = TimeUtil.NowDateTime();
      return false;
    }
    /// <summary>
    /// Resolves the domain once and tries each returned address in order, stopping at the first
    /// that connects. An empty resolution fails without any connect attempt.
    /// </summary>
    bool Connect(NetContextSocketConnector netContext, string domain, int port, out SocketInfo socketInfo) {
      socketInfo = null;
      IPAddress[] ipaddressList = CommonUtil.GetHostAddresses(domain);
      if (ipaddressList.Length == 0) {
        LogUtilServer.All.Error("DNS parse failed. " + domain);
        return false;
      }
      LogUtilServer.All.Info("DNS parse : " + domain);
      foreach (IPAddress ip in ipaddressList) {
        LogUtilServer.All.Info("" + "  ip = " + ip.ToString());
      }
      foreach (IPAddress ip in ipaddressList) {
        LogUtilServer.All.Info("  try to connect ip = " + ip.ToString());
        if (ConnectByIp(netContext, ip, port, out socketInfo)) {
          LogUtilServer.All.Info("  connect success. ip = " + ip.ToString());
          return true;
        } else {
          LogUtilServer.All.Info("  connect failed. ip = " + ip.ToString());
        }
      }
      LogUtilServer.All.Info("Connect failed. domain = " + domain);
      return false;
    }

    /// <summary>
    /// Runs on the callback thread of BeginConnect. The event is set in finally so the waiting
    /// ConnectByIp wakes whether EndConnect succeeds or throws. The state is the attempt's own
    /// SocketInfo, so a late callback of a timed-out attempt cannot signal the next one.
    /// </summary>
    void CallBackMethod(IAsyncResult asyncresult) {
      SocketInfo socketInfo = null;
      try {
        socketInfo = asyncresult.AsyncState as SocketInfo;
        socketInfo.socket.EndConnect(asyncresult);
        socketInfo.SocketConnectSuccess = true;
      } catch (Exception err) {
        socketInfo.SocketConnectSuccess = false;
        LogUtilServer.All.Error("", err);
      } finally {
        //Release waiting.
        socketInfo.SocketConnectTimeoutObject.Set();
      }

    }

    /// <summary>
    /// Creates a socket matching the address family, wraps it in a SocketInfo bound to the context,
    /// starts an asynchronous connect and waits up to timeoutMSec on the SocketInfo's event.
    /// Success needs both the event to fire in time and the callback to report success; any other
    /// outcome closes the attempt and records SOCKET_CONNECT_FAILED.
    /// </summary>
    bool ConnectByIp(NetContextSocketConnector netContext, IPAddress ipAddress, int port, out SocketInfo socketInfo) {
      socketInfo = null;
      Socket tempClient = null;
      try {
        // (IP LOCAL) and (IP V6) 
        if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6) {
          tempClient = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
        } else {
          tempClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        LogUtilServer.All.Info("Socket Connect IP[" + ipAddress.ToString() + "] PORT[" + port.ToString() + "] AddressFamily[" + ipAddress.AddressFamily.ToString() + "]");
        socketInfo = this.OnConnectSocket(
          tempClient,
          netContext,
          ipAddress.ToString(),
          port);

        socketInfo.BindNetContext(netContext, false, "New NetContext for new SocketInfo");

        // Reset and cleared before BeginConnect, because the callback may run before WaitOne
        // starts. The flag starts false so only a completed EndConnect marks success.
        netContext.SocketInfo.SocketConnectTimeoutObject.Reset();
        netContext.SocketInfo.SocketConnectSuccess = false;
        tempClient.BeginConnect(ipAddress, port, new AsyncCallback(CallBackMethod), socketInfo);

        // If the wait times out, the callback may still run later. A refused or timed-out attempt
        // closes the SocketInfo here, so the link no longer reads as Working.
        if (netContext.SocketInfo.SocketConnectTimeoutObject.WaitOne(timeoutMSec, false)) {
          if (netContext.SocketInfo.SocketConnectSuccess) {
            LogUtilServer.All.Info("====> connect success. [" + ipAddress.ToString() + "] PORT[" + port.ToString() + "] AddressFamily[" + ipAddress.AddressFamily.ToString() + "]");
          } else {
            LogUtilServer.All.Info("====> connect failed. [" + ipAddress.ToString() + "] PORT[" + port.ToString() + "] AddressFamily[" + ipAddress.AddressFamily.ToString() + "]");
            socketInfo.close();
            m_lastError = SOCKET_CONNECT_FAILED;
            return false;
          }
        } else {
          LogUtilServer.All.Error("Socket Connect TimeOut. [" + ipAddress.ToString() + "] PORT[" + port.ToString() + "] AddressFamily[" + ipAddress.AddressFamily.ToString() + "]");
          socketInfo.close();
          m_lastError = SOCKET_CONNECT_FAILED;
          return false;
        }
      } catch (Exception err) {
        LogUtilServer.All.Error("socket connect failed. ", err);
        // Any exception from socket creation through the wait lands here, and only the raw socket
        // is closed.
        if (tempClient != null) {
          tempClient.Close();
        }
        m_lastError = SOCKET_CONNECT_FAILED;
        return false;
      }
      m_lastError = SOCKET_CONNECT_SUCESS;
      return true;
    }

    /// <summary>
    /// Only asks the socket to close; the context keeps its auto reconnect flag, so OnRun re-queues
    /// it if the context is bound and that flag is set. The lookup searches NetContextManager
    /// first, then the waiting list.
    /// </summary>
    public void CloseSocket(string netContextMark) {
      NetContext netContext = GetNetContext(netContextMark);
      if (netContext != null) {
        netContext.SocketInfo.WantToClose("SocketConnectorService.CloseSocket(). " + netContext.Flag);
        return;
      }
      LogUtilServer.All.Info("Didn't find for Disconnect. " + netContextMark);
    }

    /* must used for server connect
     * client connect to server
     * client dee not connect to master
     * disconnect
     * then have no new connect ,so any new client can not connect server, but can connect to master
     */
    public void Disconnect(string netContextMark) {
      NetContextSocketConnector netContext = GetNetContext(netContextMark);
      if (netContext != null) {
        // Cleared before closing so that OnRun's re-queue step, which checks NeedAutoReconnect,
        // does not add the context back once its socket reads Closed.
        netContext.SetNeedAutoReconnect(false);
        netContext.SocketInfo.WantToClose("SocketConnectorService.Disconnect(). " + netContext.Flag);
        NetContextManager.WantToRemoveNetContext(netContext, "SocketConnectorService.Disconnect(). " + netContext.Flag);
        // Removed from both stores so a later AddConnect with the same mark is not ignored as
        // already waiting.
        WaitAuthingNetContextList.Remove(netContext);
        return;
      }
      LogUtilServer.All.Info("Didn't find for Disconnect. " + netContextMark);
    }

    public void SetAuthCompleted(string netContextMark) {
      // Looks only among bound contexts and casts directly, so the mark must already be in
      // NetContextManager as a NetContextSocketConnector.
      NetContextSocketConnector netContext = (NetContextSocketConnector)NetContextManager.GetNetContext(netContextMark);
      netContext.SetInAuthingCompleted();
    }

    public void SetFirstAuthNetMessage(string netContextMark, object authMessage) {
      // Changes what is sent on the next dial, since OnRun passes FirstAuthMessage to AddConnect
      // when it re-queues a lost link.
      NetContextSocketConnector netContext = (NetContextSocketConnector)NetContextManager.GetNetContext(netContextMark);
      netContext.SetFirstAuthMessage(authMessage);
    }

    public bool HasConnectServer(string netContextMark) {
      SocketInfoStatus status = ConnectStatus(netContextMark);
      return status == SocketInfoStatus.Working;
    }

    /// <summary>
    /// A mark with no context, or a context with no socket yet, reads as New, so callers cannot
    /// tell an unknown mark from one not yet dialed.
    /// </summary>
    public SocketInfoStatus ConnectStatus(string netContextMark) {
      NetContext netContext = GetNetContext(netContextMark);
      if (netContext != null && netContext.SocketInfo != null) {
        return netContext.SocketInfo.SocketInfoStatus;
      }
      return SocketInfoStatus.New;
    }

    /// <summary>
    /// Bound contexts take precedence over waiting ones with the same mark, and justNew skips
    /// NetContextManager to search only the waiting list. A bound context of another NetContext
    /// type yields null from the cast, and the search falls through to the waiting list.
    /// </summary>
    public NetContextSocketConnector GetNetContext(string netContextMark, bool justNew = false) {
      NetContextSocketConnector netContext = null;
      if (!justNew) {
        netContext = NetContextManager.GetNetContext(netContextMark) as NetContextSocketConnector;
        if (netContext != null) {
          return netContext;
        }
      }
      netContext = WaitAuthingNetContextList.Find(p => p.GetNetContextMark().Equals(netContextMark)) as NetContextSocketConnector;
      if (netContext != null) {
        return netContext;
      }
      return null;
    }

    bool HasDisconnectCompleted(string netContextMark) {
      // True when the bound context has no socket or its socket is Closed. The mark must exist in
      // NetContextManager.
      NetContext netContext = NetContextManager.GetNetContext(netContextMark);
      if (netContext.SocketInfo == null || netContext.SocketInfo.SocketInfoStatus == SocketInfoStatus.Closed) {
        return true;
      }
      return false;
    }

    public override bool OnStart() {
      LogUtilServer.All.Info(">>> SocketClient Starting");
      // SocketInfoManager gets its NetContextManager reference before any worker starts, and each
      // worker is configured before its Start call.
      this.SocketInfoManager.NetContextManagerRef = NetContextManager;
      socketRecevier.Set(SocketInfoManager);
      socketRecevier.Set(messageRegisterRecevier);
      socketRecevier.SetHeartBeatIntervalTime(HeartBeatIntervalTime);
      socketRecevier.SetSleepTime(SleepTime);
      socketRecevier.SetSteppingCount(SteppingCount);
      socketRecevier.Start();

      socketSender.Set(SocketInfoManager);
      socketSender.Set(messageRegisterSender);
      socketSender.SetSleepTime(SleepTime);
      socketSender.SetSteppingCount(SteppingCount);
      socketSender.Start();

      socketRelease.Set(SocketInfoManager);
      socketRelease.SetSleepTime(SleepTime);
      socketRelease.SetSteppingCount(SteppingCount);
      socketRelease.Start();

      m_asyncIOCPController = new IOCP.Server.AsyncIOCPController(SocketInfoType.Client);
      m_asyncIOCPController.InitClient(this, 1);
      LogUtilServer.All.Info(">>> SocketClient Started");
      return true;
    }

    public override void OnStop() {
      LogUtilServer.All.Info(">>> SocketClient Closing");
      // The receiver and sender stop before the sockets are closed. The release worker stops last,
      // so it is still running during CloseAll and OnStop.
      socketRecevier.Stop();
      socketSender.Stop();
      SocketInfoManager.CloseAll();
      SocketInfoManager.OnStop();
      LogUtilServer.All.Info(">>> SocketServer all client Stoped");
      socketRelease.Stop();
      LogUtilServer.All.Info(">>> SocketClient Close");
    }
    public override void OnRun() {
      // Only contexts still in state New are dialed, and only after more than
      // ReconnectIntervalLimit seconds since LastConnectTime. With a limit of 5, a failure stamped
      // at second 100 is retried on the first run after second 105.
      foreach (NetContextSocketConnector netContext in WaitAuthingNetContextList) {
        if (netContext.NetContextStatus == NetContextStatus.New) {
          if (TimeUtil.TimeSpanInSecond(netContext.LastConnectTime, TimeUtil.NowDateTime()) > netContext.ReconnectIntervalLimit) {
            Connect(netContext);
          }
        }
      }
      // Under the lock that RebindThenConnectCompleted takes on the receiver thread, so a link
      // that is being rebound is neither seen as lost nor queued twice.
      lock (WaitAuthingNetContextList) {
        // Drops contexts in state WaitRemove. It then re-queues every bound context that has no
        // socket, or whose socket is Closed or Failed, when auto reconnect is on; AddConnect's
        // mark check prevents a second copy while one is still waiting.
        WaitAuthingNetContextList.RemoveAll(p => p.NetContextStatus == NetContextStatus.WaitRemove);
        foreach (KeyValuePair<string, NetContext> contextKV in NetContextManager.NetContextMap) {
          NetContextSocketConnector netContext = contextKV.Value as NetContextSocketConnector;
          if (netContext.SocketInfo == null || netContext.SocketInfo.SocketInfoStatus == SocketInfoStatus.Closed || netContext.SocketInfo.SocketInfoStatus == SocketInfoStatus.Failed) {
            if (netContext.NeedAutoReconnect) {
              AddConnect(netContext.GetNetContextMark(), netContext.Domain, netContext.ServerPort, netContext.NeedAutoReconnect, netContext.FirstAuthMessage);
            }
          }
        }
      }
    }
    public override XServiceType GetServiceType() {
      return XServiceType.SocketConnector;
    }
    /// <summary>
    /// Only stored here. It takes effect for the receiver at OnStart and for each SocketInfo
    /// created afterwards.
    /// </summary>
    public void SetHeartBeatIntervalTime(double heartBeatIntervalTime) {
      this.m_heartBeatIntervalTime = heartBeatIntervalTime;
    }


    public void SetOccupiedIntervalTime(int occupiedIntervalTime) {
      this.m_occupiedIntervalTime = occupiedIntervalTime;
      // Unlike the heartbeat setter, this also pushes the value to SocketInfoManager at once.
      SocketInfoManager.SetOccupiedIntervalTime(OccupiedIntervalTime);
    }

    public override string ToString() {
      return CommonUtil.GetObjectPropertyValueToString(this);
    }

    public override void OnNewWorkThread(int threadId) {
    }

    /// <summary>
    /// Applies timeouts, buffer sizes and blocking mode to the raw socket. It then builds a
    /// SocketInfo holding references to the manager and this service, plus the channel, both
    /// registers and the interval settings. It does not connect; ConnectByIp binds and connects
    /// afterwards.
    /// </summary>
    public SocketInfo OnConnectSocket(Socket clientSocket, NetContextSocketConnector netContext, string ip, int port) {
      //Set SOCKET Param
      clientSocket.ReceiveTimeout = SocketParam.SOCKET_TIME_OUT;
      clientSocket.ReceiveBufferSize = ReceiveBufferSize;
      clientSocket.SendTimeout = SocketParam.SOCKET_TIME_OUT;
      clientSocket.SendBufferSize = SendBufferSize;
      clientSocket.Blocking = true;
      SocketInfo socketInfo = new SocketInfo();
      socketInfo.SocketInfoManagerRef = SocketInfoManager;
      socketInfo.SocketConnectorServiceRef = this;
      socketInfo.socket = clientSocket;
      socketInfo.NetChannel = m_netChannel;
      socketInfo.MessageRegisterSender = this.messageRegisterSender;
      socketInfo.MessageRegisterRecevier = this.messageRegisterRecevier;
      socketInfo.SetHeartBeatIntervalTime(HeartBeatIntervalTime);
      socketInfo.SetOccupiedIntervalTime(OccupiedIntervalTime);
      return socketInfo;
    }

    /// <summary>
    /// Removes the context from the waiting list, then binds it into NetContextManager. Bind
    /// reports the resulting context in netContextBind, and that context is the one marked auth
    /// completed. Returns false when Bind fails, and the context stays off the waiting list either
    /// way.
    /// </summary>
    public bool RebindThenConnectCompleted(NetContextSocketConnector netContextNew, bool isReconnect) {
      NetContext netContextBind = null;
      lock (WaitAuthingNetContextList) {
        // Local netContext after connected server, we should remove
        WaitAuthingNetContextList.Remove(netContextNew);
        if (NetContextManager.Bind(netContextNew, netContextNew.SocketInfo, false, isReconnect, out netContextBind)) {
          LogUtilServer.All.Info("RebindThenConnectCompleted. netContextNew = [" + netContextNew.Flag + "] ,netContextBind = [" + netContextBind.Flag + "] + isReconnect = " + isReconnect);
          netContextBind.SetInAuthingCompleted();
          return true;
        }
      }
      return false;
    }
  }

}
