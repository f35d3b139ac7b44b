/*
 * Accepts TCP clients and starts the worker services that read, write and close them. OnStart
 * opens the listener in one of two ways: as a plain blocking socket, or through an
 * AsyncIOCPController. It then starts a SocketRelease, a SocketReceiver and a SocketSender, which
 * all share one SocketInfoManager. In the direct mode each OnRun call blocks in Accept and hands
 * the new socket to OnAcceptSocket, which wraps it in a SocketInfo and adds it to that manager,
 * where the workers find it. Values given to the Set methods are read later: the registers at
 * start, and the buffer sizes, channel and heartbeat interval when a socket is accepted.
 */
using CommonDll.CommonUtils.Profermance;

using IOCP.Server;

using NetMessageCommon;

using ServerCommon;

using System;using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace ClientServerCommon
{
    /// <summary>
    /// Socket监听服务。
    /// </summary>
    public class SocketListenService : XService
    {
        public int ReceiveBufferSize { get { return m_receiveBufferSize; } }
        public int SendBufferSize { get { return m_sendBufferSize; } }
        public NetChannel NetChannel { get { return m_netChannel; } }
        public SocketInfoManager SocketInfoManager { get { return m_socketInfoManager; } }
        public NetContextManager NetContextManager { get { return m_netContextManager; } }
        public double HeartBeatIntervalTime { get { return m_heartBeatIntervalTime; } }
        public int OccupiedIntervalTime { get { return m_occupiedIntervalTime; } }
        //system
        private int m_maxBackLog = 10;//max SocketBackLog size
							//server
        private IPAddress m_ip;
        private int m_listenPort;
        /// <summary>
        /// Owned by this service in the direct mode. In the IOCP mode it is the controller's
        /// socket, copied only for the bind log and for cleanup when OnStart fails.
        /// </summary>
        private Socket m_listenSocket;

        //message processs
        private SocketReceiver socketRecevier = new SocketReceiver();
        /// <summary>
        /// The workers exist from construction, so InitWorkThreadCountForSenderAndReceiver can
        /// reach them before OnStart gives them their manager and registers.
        /// </summary>
        private SocketSender socketSender = new SocketSender();
        private SocketRelease socketRelease = new SocketRelease();
        /// <summary>
        /// The receive register is passed to the receiver for decoding, and the send register's
        /// ProbuffRegister is used by the sender for encoding. Both are also copied onto every
        /// accepted SocketInfo.
        /// </summary>
        private MessageRegister messageRegisterRecevier;
        private MessageRegister messageRegisterSender;

        //network
        private int m_receiveBufferSize = SocketParam.RECEIVE_BUFF_LEN;
        private int m_sendBufferSize = SocketParam.SEND_BUFF_LEN;

        //all client socket
        private SocketInfoManager m_socketInfoManager = new SocketInfoManager();

        //NetContext
        private NetContextManager m_netContextManager = new NetContextManager();


        //HeartBeat
        private double m_heartBeatIntervalTime = SocketConstant.HeartBeatIntervalTime;

        //省心部分
        private NetChannel m_netChannel;

        /// <summary>
        /// Pushed to the manager by SetOccupiedIntervalTime and copied onto each new SocketInfo in
        /// OnAcceptSocket.
        /// </summary>
        private int m_occupiedIntervalTime = SocketConstant.OccupiedIntervalTime;


        //iocp server
        private AsyncIOCPController m_iocpServer;
    

        /// <summary>
        ///  构造函数。
        /// 
        /// </summary>
        public SocketListenService()
        {
        }

        /// <summary>
        ///  设置接收和发送缓冲区大小。
        /// 
        /// </summary>
        /// <param name="receive"></param>
        /// <param name="send"></param>
        public void SetBufferSize(int receive, int send)
        {
            // Only sockets accepted afterwards get these sizes. In direct mode the receiver sizes
            // each read array from the socket's ReceiveBufferSize, so this value bounds how much
            // one read takes.
            m_receiveBufferSize = receive;
            m_sendBufferSize = send;
        }

        /// <summary>
        ///  设置监听的ip和端口
        /// 
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        public void SetListenIpAndPort(IPAddress ip, int port)
        {
            // OnStart binds to these values, so changing them while running has no effect until
            // the next start.
            m_ip = ip;
            m_listenPort = port;
        }

        /// <summary>
        ///  设置消息反射注册器
        /// 
        /// </summary>
        /// <param name="recevier"></param>
        /// <param name="sender"></param>
        public void SetMessageRegister(MessageRegister recevier, MessageRegister sender)
        {
            this.messageRegisterRecevier = recevier;
            this.messageRegisterSender = sender;
        }

        /// <summary>
        ///  设置网络服务类型
        /// 
        /// </summary>
        /// <param name="netChannel"></param>
        public void SetNetChannel(NetChannel netChannel)
        {
            this.m_netChannel = netChannel;
        }

        /// <summary>
        ///  初始化 发送和接收线程的个数
        /// 
        /// </summary>
        /// <param name="countOfSender"></param>
        /// <param name="countOfReceiver"></param>
        public void InitWorkThreadCountForSenderAndReceiver(int countOfSender,int countOfReceiver)
        {
            // The counts go to the two workers that OnStart starts; the release worker gets no
            // count here.
            socketSender.InitWorkThreadCount(countOfSender);
            socketRecevier.InitWorkThreadCount(countOfReceiver);
        }


        /// <summary>
        /// 启动
        /// </summary>
        /// <returns></returns>
        public override bool OnStart()
        {
            LogUtilServer.All.Info(">>> SocketServer Starting");

            try
            {
                // The manager is linked to the context manager before any socket can be accepted,
                // so it is in place for every SocketInfo added later.
                SocketInfoManager.NetContextManagerRef = NetContextManager;

                LogUtilServer.All.Info("Socket Bind. IP = " + m_ip + " PORT = " + m_listenPort);

                // Direct mode uses a blocking listener that OnRun drives with Accept. In the IOCP
                // mode AsyncIOCPController accepts instead, and OnRun returns at once.
                if (SocketConstant.SocketModuleType == SocketModuleType.AsyncSocket)
                {
                    //创建socket对象
                    m_listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    //绑定ip和端口
                    m_listenSocket.Bind(new IPEndPoint(m_ip, m_listenPort));
                    //超时时间
                    m_listenSocket.ReceiveTimeout = SocketParam.SOCKET_TIME_OUT;
                    //LingerState的作用在查看MSDN后是这样的：当连接关闭时，
                    //Linger选项程序控制格式化该连接的方法，LingerState.Enabled = true，
                    //LingerState.LingerTime = 10 表示等待10秒后关闭连接 。如果还有剩余的数据要发送则继续发送。
                    //回收socket资源！！！
                    LingerOption optionLinger = new LingerOption(true, 10);
                    m_listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, optionLinger);

                    // Up to m_maxBackLog (10) pending connections can wait here until OnRun
                    // accepts them.
                    m_listenSocket.Listen(m_maxBackLog);//监听，等待多少个连接
                }
                else if(SocketConstant.SocketModuleType == SocketModuleType.AsyncEvent)
                {
                    m_iocpServer = new AsyncIOCPController(SocketInfoType.Server);
                    m_iocpServer.InitServer(this,m_ip,m_listenPort,1024);
                    m_iocpServer.StartServer();


                    m_listenSocket = m_iocpServer.m_listenSocket;
                }

                // On a first start with neither mode selected, m_listenSocket is still null, so
                // this line throws and the catch below returns false.
                LogUtilServer.All.Info("Binding success. " + m_listenSocket.LocalEndPoint.ToString());
            }
            catch (Exception ex)
            {
                LogUtilServer.All.Error("SocketServer.Init() error", ex);
                if (m_listenSocket != null)
                {
                    try
                    {
                        // Shutdown on a listener that never connected can throw SocketException,
                        // which is ignored so that Close still runs.
                        m_listenSocket.Shutdown(SocketShutdown.Both);//禁用socket的发送与接受功能
                    }
                    catch (SocketException)
                    {
                    }
                    m_listenSocket.Close();
                }
                // No worker has been started at this point, because they are started only after
                // the try block.
                return false;
            }


            // The release worker starts first and, unlike the receiver and sender, without an
            // IsRunning check.
            socketRelease.Set(SocketInfoManager);
            socketRelease.SetSleepTime(SleepTime);
            socketRelease.SetSteppingCount(SteppingCount);
            socketRelease.Start();

            //接收线程开始
            socketRecevier.Set(SocketInfoManager);
            socketRecevier.SetHeartBeatIntervalTime(HeartBeatIntervalTime);
            socketRecevier.Set(this.messageRegisterRecevier);
            // A repeated OnStart still points a running receiver at the current manager and
            // register, but does not start it a second time.
            if (!socketRecevier.IsRunning())
            {
                socketRecevier.SetSleepTime(SleepTime);
                socketRecevier.SetSteppingCount(SteppingCount);
                socketRecevier.Start();
            }

            //发送线程开始
            socketSender.Set(SocketInfoManager);
            socketSender.Set(this.messageRegisterSender);
            if (!socketSender.IsRunning())
            {
                socketSender.SetSleepTime(SleepTime);
                socketSender.SetSteppingCount(SteppingCount);
                socketSender.Start();
            }

            LogUtilServer.All.Info(">>> SocketServer Started");
            return true;
        }

        /// <summary>
        /// 停止
        /// </summary>
        public override void OnStop()
        {
            LogUtilServer.All.Info(">>> SocketServer Stop...");

            LogUtilServer.All.Info(">>> SocketServer listen socket Force Stop  ...");

            // The listener closes first so that no new SocketInfo reaches the manager while the
            // workers are stopping. A thread blocked in Accept then throws, and OnRun logs it.
            if (SocketConstant.SocketModuleType == SocketModuleType.AsyncSocket)
            {
                //先把监听socket关闭
                m_listenSocket.Close();
                // Nulling the field makes later OnRun calls return early instead of calling Accept
                // on a closed socket.
                m_listenSocket = null;
            }
            else if (SocketConstant.SocketModuleType == SocketModuleType.AsyncEvent)
            {
                m_iocpServer.Stop();
            }

            LogUtilServer.All.Info(">>> SocketServer listen socket Force Stoped listen socket");
            LogUtilServer.All.Info(">>> SocketServer all client Stop ... ");
            // The receiver and sender stop before CloseAll, and the release worker stops only
            // after all clients are closed.
            socketRecevier.Stop();
            socketSender.Stop();
            SocketInfoManager.CloseAll();
            SocketInfoManager.OnStop();
            LogUtilServer.All.Info(">>> SocketServer all client Stoped");

            socketRelease.Stop();
        }


        /// <summary>
        /// 运行
        /// </summary>
        public override void OnRun()
        {
            //是否是iocp模式
            if (SocketConstant.SocketModuleType != SocketModuleType.AsyncSocket)
            {
                // In the IOCP mode the controller accepts connections, so OnRun has nothing to do.
                return;
            }


            if (m_listenSocket == null)
            {
                LogUtilServer.All.Info("SocketListenService.m_listenSocket == null");
                return;
            }

            Socket clientSocket = null;


            try
            {
                // Blocks until a client connects; the listener stays blocking, unlike the accepted
                // sockets.
                clientSocket = m_listenSocket.Accept();//接收
                OnAcceptSocket(clientSocket);
            }
            catch (Exception ex)
            {
                LogUtilServer.All.Error("socket accept error. ", ex);
                // If Accept succeeded but OnAcceptSocket threw, the partly set-up client socket is
                // closed here.
                if (clientSocket != null)
                {
                    clientSocket.Close();
                }
            }
        }

        /// <summary>
        /// 
        /// 取得服务类型
        /// 
        /// </summary>
        /// <returns></returns>
        public override XServiceType GetServiceType()
        {
            return XServiceType.SocketListenService;
        }

        /// <summary>
        /// 
        /// 设置HeartBeat间隔时间
        /// 
        /// </summary>
        /// <param name="heartBeatIntervalTime"></param>
        public void SetHeartBeatIntervalTime(double heartBeatIntervalTime)
        {
            m_heartBeatIntervalTime = heartBeatIntervalTime;
        }

        /// <summary>
        /// 设置占用时间
        /// 
        /// </summary>
        /// <param name="occupiedIntervalTime"></param>
        public void SetOccupiedIntervalTime(int occupiedIntervalTime)
        {
            this.m_occupiedIntervalTime = occupiedIntervalTime;

            // The new value is stored both for future accepts and in the manager.
            SocketInfoManager.SetOccupiedIntervalTime(OccupiedIntervalTime);
        }

        public override void OnNewWorkThread(int threadId)
        {
            
        }

        /// <summary>
        /// 
        /// 当监听到一个新的Socket连接请求，创建一个连接到该服务端的SocketInfo类
        /// 
        /// </summary>
        /// <param name="clientSocket"> socket对象的实例 </param>
        /// <returns></returns>
        public SocketInfo OnAcceptSocket(Socket clientSocket)
        {
            // Both timeouts are SOCKET_TIME_OUT milliseconds: 10000, that is 10 seconds.
            clientSocket.ReceiveTimeout = SocketParam.SOCKET_TIME_OUT;
            clientSocket.ReceiveBufferSize = ReceiveBufferSize;
            clientSocket.SendTimeout = SocketParam.SOCKET_TIME_OUT;
            clientSocket.SendBufferSize = SendBufferSize;
            //异步调用
            clientSocket.Blocking = false;

            // With Blocking off, Receive and Send on this socket return or throw at once instead
            // of waiting. This is why the receiver checks Available and Poll first and the sender
            // polls for write.
            SocketInfo socketInfo = new SocketInfo();
            socketInfo.SocketInfoManagerRef = SocketInfoManager;
            socketInfo.socket = clientSocket;
            socketInfo.connectTime = TimeUtil.NowDateTime();
            socketInfo.NetChannel = m_netChannel;
            socketInfo.MessageRegisterRecevier = messageRegisterRecevier;
            socketInfo.MessageRegisterSender = messageRegisterSender;
            
            // The heartbeat interval is passed as it is now, so a later SetHeartBeatIntervalTime
            // on the service reaches only sockets accepted after it.
            socketInfo.SetHeartBeatIntervalTime(HeartBeatIntervalTime);
            
            socketInfo.SetOccupiedIntervalTime(OccupiedIntervalTime);

            LogUtilServer.All.Info(socketInfo.flag + "====> socket accept. " + clientSocket.AddressFamily);

            // Adding the SocketInfo to the shared manager is what lets the receiver, sender and
            // release workers see this client. Every field they read is set before this call.
            this.SocketInfoManager.Add(socketInfo);

            return socketInfo;
        }
    }
}
