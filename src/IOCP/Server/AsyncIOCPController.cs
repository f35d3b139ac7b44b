using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using ClientServerCommon;
using ServerCommon;
using NetMessageCommon;
using System.Collections.Concurrent;

namespace IOCP.Server
{
    /// <summary>
    /// One instance runs either as a listening server or as a connecting client, fixed at
    /// construction; the MustBe checks reject calls meant for the other role.
    /// </summary>
    public class AsyncIOCPController
    {
        private SocketInfoType m_socketInfoType;
        public  SocketInfoType SocketInfoType
        {
            get { return m_socketInfoType; }
        }
        //====== Server ============================================================
        private SocketListenService m_socketListenServiceRef;
        public  SocketListenService SocketListenServiceRef
        {
            get { return m_socketListenServiceRef; }
        }
        public Socket m_listenSocket;
        public  IPAddress ListenIpAddress { get; private set;}
        /// <summary>
        /// Keeps the ListienPort spelling used by callers.
        /// </summary>
        public int ListienPort { get; private set; }
        //====== Client ============================================================
        private SocketConnectorService m_socketConnectorServiceRef;
        public  SocketConnectorService SocketConnectorServiceRef
        {
            get { return m_socketConnectorServiceRef; }
        }
        //====== Client/Server ============================================================
        private int m_maxClient;
        /// <summary>
        /// Connections currently holding a pooled token; raised on accept or connect and lowered in
        /// CloseClientSocket.
        /// </summary>
        private int _clientCount;             // Counter of the total number of clients connected to the server.
        private Semaphore _maxAcceptedClients;
        public  bool IsRunning { get; private set; }
        private AsyncUserTokenPool m_userTokenPool;
        private int _bufferSize = SocketParam.SEND_BUFF_LEN;
        public int BufferSize
        {
            get { return _bufferSize; }
            set { _bufferSize = value; }
        }
        public AsyncIOCPController(SocketInfoType socketInfoType)
        {
            m_socketInfoType = socketInfoType;
        }

        //====== Server ============================================================
        public void MustBeServer()
        {
            if (SocketInfoType != SocketInfoType.Server)
            {
                throw new Exception("MustBeServer");
            }
        }
        public void InitServer(SocketListenService socketListenService, IPAddress listenIPAddress, int listenPort, int maxClient)
        {
            MustBeServer();

            m_socketListenServiceRef = socketListenService;
            this.ListenIpAddress = listenIPAddress;
            this.ListienPort = listenPort;
            this.m_maxClient = maxClient;
            // This socket is closed and replaced in StartServer before binding.
            m_listenSocket = new Socket(listenIPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // One semaphore slot per pooled token, so the accept loop blocks instead of popping
            // from an empty pool.
            _maxAcceptedClients = new Semaphore(m_maxClient, m_maxClient);

            InitUserTokenPool();
        }

        //====== Client ============================================================
        public void MustBeClient()
        {
            if (SocketInfoType != SocketInfoType.Client)
            {
                throw new Exception("MustBeClient");
            }
        }
        public void InitClient(SocketConnectorService socketConnectorService, int maxClient)
        {
            MustBeClient();

            m_socketConnectorServiceRef =  socketConnectorService;

            this.m_maxClient = maxClient;
            
            InitUserTokenPool();
        }

        //====== Client/Server ============================================================
        private void InitUserTokenPool()
        {
            // Every token is built up front with buffers of _bufferSize, so setting BufferSize
            // after InitServer or InitClient reaches only the tokens that replace closed ones.
            m_userTokenPool = new AsyncUserTokenPool(m_maxClient);
            for (int i = 0; i < m_maxClient; i++)
            {
                // Add the object to the pool.
                m_userTokenPool.Push(NewUserToken());
            }
        }

        private AsyncUserToken NewUserToken()
        {
            AsyncUserToken userToken = new AsyncUserToken(_bufferSize);

            // Attach the SocketAsyncEventArgs object to its event handler.
            userToken.ReceiveEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(OnIOCompleted);
            userToken.SendEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(OnIOCompleted);
            return userToken;
        }

        public void StartServer()
        {
            if (IsRunning == false)
            {
                IsRunning = true;
                IPEndPoint localEndPoint = new IPEndPoint(this.ListenIpAddress, this.ListienPort);
                // Create the socket which listens for incoming connections, in place of the one
                // InitServer made, which is closed first.
                m_listenSocket.Close();
                m_listenSocket = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // For an IPv6 address the listener turns off IPv6Only and binds to IPv6Any on the
                // same port, so it takes IPv4 and IPv6 clients alike while ignoring the specific
                // address given.
                if (localEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // 关键是加上这行与系统取得兼容, 不然只有第一条能正确执行
                    // Set the DualMode socket option to false.
                    m_listenSocket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                    m_listenSocket.Bind(new IPEndPoint(IPAddress.IPv6Any, localEndPoint.Port));
                }
                else
                {
                    m_listenSocket.Bind(localEndPoint);
                }
                // maxClient also serves as the listen backlog.
                m_listenSocket.Listen(this.m_maxClient);

                // Post accepts on the listening socket.
                StartAccept(null);
            }
        }

        public void Stop()
        {
            if (IsRunning == true)
            {
                IsRunning = false;
                // Closing the listener ends the pending accept, which completes with an error and
                // is not posted again.
                m_listenSocket.Close();
            }
        }

        /*
        1)当你调用StartAccept方法时, 它会调用listenSocket.AcceptAsync() 方法. 
        这个方法会异步的从客户端来接收连接请求, 
        将你传入的SocketAsyncEventArgs对象激活, 
        并且挂起当前的服务器等待下一个客户端接入. 
        它还提供了回调方法用来运行, 
        就是你赋予它的回调方法, 
        例如: acceptEventArg.Completed += acceptEventArg_Completed; 那么回调方法就是acceptEventArg_Completed。 
        可以做个简单的测试, 当一个客户连接到你的异步服务器的时候, socket.AcceptAsync() 方法只会被使用到一次, 
        然后卡在那里直到另一个客户端尝试连接. 
        Stackoverflow.com上面还有其他人贴的相同问题. 
        的确如此,AcceptAsync方法在一个客户接入了异步socket服务器的时候, 只会触发一次. 
        所以你需要做的就是放一个循环在不同的地方, 比如在接受事件的方法中, 处理之后, 
        来在有另一个为止连接的时候再次调用它. 于是我在ProcessAccepted方法的最后放上了StartAccept方法, 
        这样当上个连接进来的时候就会调用它. 
         
        2)当你在for循环中多次调用acceptEventArgs.AcceptSocket的时候, 
        你会得到一个first chance exception. 
        很明显你再把一个用完的acceptEventArgs.AcceptSocket对象再次放回连接池? 
        解决这个问题的方法就是先置空socket对象, 
        我个人把它放在了StartAccept方法里面, 现在对象会被正确的重用. 
         
        如果我把acceptEventArgs.AcceptSocket = null; 这行放在ProcessAccepted方法后, 
        显然在之后这个socket对象会被放回连接池. 
        服务器会在再次使用这个已经返回连接池的对象的时候报错, 
        自己都不知道是不是已经出问题了. 
        */
        private void StartAccept(SocketAsyncEventArgs acceptEventArgs)
        {
            MustBeServer();

            // The first call makes the accept args once; later calls reuse the same args, and
            // AcceptSocket has to be cleared first or the next AcceptAsync fails on the socket
            // already handed to a connection.
            if (acceptEventArgs == null)
            {
                acceptEventArgs = new SocketAsyncEventArgs();
                acceptEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(OnAcceptCompleted);
            }
            else
            {
                acceptEventArgs.AcceptSocket = null;
            }

            // Blocks the calling thread, which may be the completion thread, until a slot is
            // released by a closed connection.
            _maxAcceptedClients.WaitOne(); // 达到MAX_CONNECTION就阻塞，直到有断开的连接
            // A false return means the accept finished synchronously and raises no Completed
            // event, so it is handled here. A listener that Stop has closed ends the loop.
            bool pending;
            try
            {
                pending = m_listenSocket.AcceptAsync(acceptEventArgs);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (!pending)
            {
                this.ProcessAccept(acceptEventArgs);
            }
        }

        void OnAcceptCompleted(object sender, SocketAsyncEventArgs e)
        {
            ProcessAccept(e);
        }

        private void ProcessAccept(SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                // The Socket used for the subsequent client communication; this is done by sending over the accepting socket.                
                Socket acceptedSocket = e.AcceptSocket;


                // A disconnected accept closes its socket and gives its semaphore slot back.
                if (acceptedSocket.Connected)
                {
                    AsyncUserToken userToken = null;
                    try
                    {
                        // Add the count for each new client session.
                        Interlocked.Increment(ref _clientCount);

                        // Get a SocketAsyncEventArgs object from the pool.
                        userToken = m_userTokenPool.Pop();
                        userToken.ConnectSocket = acceptedSocket; // You can assign the connectSocket anywhere after you Pop() it if you like.

                        // The token is bound to the SocketInfo before the first receive is posted
                        // so completion handlers can reach it.
                        SocketInfo socketInfo = SocketListenServiceRef.OnAcceptSocket(acceptedSocket);

                        userToken.SetSocketInfo(socketInfo);
                        userToken.SetAsyncIOCPServer(this);

                        socketInfo.SetAsyncUserToken(userToken);

                        if (!acceptedSocket.ReceiveAsync(userToken.ReceiveEventArgs))
                        {
                            ProcessReceive(userToken.ReceiveEventArgs);
                        }                        
                    }
                    catch (SocketException ex)
                    {
                        LogUtilServer.All.Error(ex.Message, ex);
                        if (userToken != null && userToken.SocketInfoRef != null)
                        {
                            CloseClientSocket(userToken, "ProcessAccept() " + ex.Message);
                        }
                    }
                }
                else
                {
                    acceptedSocket.Close();
                    _maxAcceptedClients.Release();
                }

                //waiting the New Operation
                StartAccept(e);
            }
            else if (IsRunning)
            {
                // A failed accept gives its slot back and accepts again; after Stop the closed
                // listener's error ends the loop.
                _maxAcceptedClients.Release();
                StartAccept(e);
            }
        }

        public void Connect(IPEndPoint remoteEndPoint,string netContextMark, string ip, int port)
        {
            MustBeClient();

            SocketAsyncEventArgs connectedSaea = new SocketAsyncEventArgs();
            ConnectInfo connectInfo = new ConnectInfo();
            connectInfo.netContextMark = netContextMark;
            connectInfo.ip = ip;
            connectInfo.port = port;
            connectedSaea.UserToken = connectInfo;

            // Outgoing connections are always IPv4.
            Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            connectedSaea.RemoteEndPoint = remoteEndPoint;
            connectedSaea.Completed += new EventHandler<SocketAsyncEventArgs>(OnIOCompleted);
            // As with accept, a synchronous completion fires no event.
            if (!client.ConnectAsync(connectedSaea))
            {
                this.ProcessConnected(connectedSaea);
            }
        }


        public class ConnectInfo
        {
            public string netContextMark;
            public string ip;
            public int port;
        }

        public void SetConnectedSocketAsyncEvent(Socket socketConnected, ConnectInfo connectInfo,bool isReconnect)
        {
            MustBeClient();

            try
            {
                // Add the count for each new client session.
                Interlocked.Increment(ref _clientCount);

                // Get a SocketAsyncEventArgs object from the pool.
                AsyncUserToken userToken = m_userTokenPool.Pop();
                userToken.ConnectSocket = socketConnected; // You can assign the connectSocket anywhere after you Pop() it if you like.

                // Each pooled token is handed to one connection at a time and comes back in
                // CloseClientSocket.
                SocketInfo socketInfo = SocketConnectorServiceRef.OnConnectSocket(socketConnected, SocketConnectorServiceRef.GetNetContext(connectInfo.netContextMark), connectInfo.ip, connectInfo.port);

                userToken.SetSocketInfo(socketInfo);
                userToken.SetAsyncIOCPServer(this);

                socketInfo.SetAsyncUserToken(userToken);

                if (!socketConnected.ReceiveAsync(userToken.ReceiveEventArgs))
                {
                    ProcessReceive(userToken.ReceiveEventArgs);
                }                        
            }
            catch (SocketException ex)
            {
                LogUtilServer.All.Error(ex.Message, ex);
            }
        }


        private void ProcessConnected(SocketAsyncEventArgs e)
        {
            MustBeClient();

            if (e.SocketError == SocketError.Success)
            {
                // The Socket used for the subsequent client communication; this is done by sending over the accepting socket.                
                Socket socketConnected = e.ConnectSocket;

                if (socketConnected.Connected)
                {
                    ConnectInfo connectInfo = e.UserToken as ConnectInfo;

                    SetConnectedSocketAsyncEvent(socketConnected, connectInfo,false);
                }
            }
        }

        /// <summary>
        /// Data is also written into SendBuffer, which is cleared right after SendAsync is posted.
        /// The copy into e.Buffer assumes data fits the token buffer; larger data throws.
        /// </summary>
        public void Send(SocketAsyncEventArgs e, byte[] data)
        {
            AsyncUserToken userToken = e.UserToken as AsyncUserToken;
            lock (userToken.SendBuffer)
            {
                userToken.SendBuffer.WriteBuffer(data, 0, data.Length);

                if (userToken.SendEventArgs.SocketError == SocketError.Success)
                {
                    if (userToken.ConnectSocket.Connected)
                    {
                        // Waits until the previous send of these args has completed (ProcessSend
                        // releases it), then sends only the data's bytes.
                        userToken.SendBuffSemaphore.WaitOne();
                        Array.Copy(data, 0, e.Buffer, e.Offset, data.Length); //设置发送数据
                        e.SetBuffer(e.Offset, data.Length);
                        // Synchronous completion is handled inline, since no Completed event
                        // follows.
                        if (!userToken.ConnectSocket.SendAsync(userToken.SendEventArgs))
                        {
                            this.ProcessSend(userToken.SendEventArgs);
                        }
                        userToken.SendBuffer.Clear();
                    }
                    else
                    {
                        CloseClientSocket(userToken, "Send() userToken.ConnectSocket.Connected == false");
                    }
                }
                else
                {
                    CloseClientSocket(userToken, "Send() userToken.SendEventArgs.SocketError != SocketError.Success");
                }
            }
        }
        // This method is called whenever a send operation is completed on a socket.
        private void ProcessSend(SocketAsyncEventArgs e)
        {
            AsyncUserToken userToken = e.UserToken as AsyncUserToken;
            userToken.SendBuffSemaphore.Release();

            if (userToken.SendEventArgs.SocketError == SocketError.Success)
            {
                LogUtilServer.All.Info("Send completed. " + userToken.SocketInfoRef.flag + " ");
            }
            else
            {
                CloseClientSocket(userToken, "ProcessSend() userToken.SendEventArgs.SocketError != SocketError.Success");
            }
        }

        private void ProcessReceive(SocketAsyncEventArgs e)
        {
            AsyncUserToken userToken = e.UserToken as AsyncUserToken;
            // Zero bytes means the peer closed, so it is treated like an error and the connection
            // is closed.
            if (userToken.ReceiveEventArgs.BytesTransferred > 0 && userToken.ReceiveEventArgs.SocketError == SocketError.Success)
            {
                Socket remoteClientSock = userToken.ConnectSocket;
                lock (userToken.ReceiveBuffer)
                {
                    // Received bytes accumulate in ReceiveBuffer under its lock so another thread
                    // can read them while the next receive is posted.
                    userToken.ReceiveBuffer.WriteBuffer(e.Buffer,e.Offset,e.BytesTransferred);
                }
                // Re-posts receive right away; a synchronous completion recurses, so a steady
                // stream of synchronous receives deepens the stack.
                try
                {
                    if (!remoteClientSock.ReceiveAsync(userToken.ReceiveEventArgs))
                    {
                        this.ProcessReceive(userToken.ReceiveEventArgs);
                    }
                }
                catch (ObjectDisposedException)
                {
                    // The SocketInfo closed the socket meanwhile (its release, or Stop), so the
                    // connection ends here as on a failed receive.
                    CloseClientSocket(userToken, "ProcessReceive() socket closed");
                }
            }
            else
            {
                CloseClientSocket(userToken, "ProcessReceive() !(userToken.ReceiveEventArgs.BytesTransferred > 0 && userToken.ReceiveEventArgs.SocketError == SocketError.Success)");
            }
        }

        /// <summary>
        /// Raises the complete.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void OnIOCompleted(object sender, SocketAsyncEventArgs e)
        {
            // Accept args carry no AsyncUserToken, so only receive, send and connect completions
            // come through here; a connect's token is its ConnectInfo.
            object userToken = e.UserToken;
            lock (userToken)
            {
                switch (e.LastOperation)
                {
                    case SocketAsyncOperation.Accept:
                        ProcessAccept(e);
                        break;
                    case SocketAsyncOperation.Connect:
                        ProcessConnected(e);
                        break;
                    case SocketAsyncOperation.Receive:
                        ProcessReceive(e);
                        break;
                    case SocketAsyncOperation.Send:
                        ProcessSend(e);
                        break;
                }
            }
        }

        /// <summary>
        /// Closes the client socket
        /// </summary>
        /// <param name="userToken">The user token.</param>
        private void CloseClientSocket(AsyncUserToken userToken, string reason)
        {
            lock (userToken)
            {
                // A null socket marks an already-closed token, so a second close for the same token
                // does nothing; the lock keeps a send failure and a receive failure on two threads
                // from both passing this check.
                if (userToken.ConnectSocket == null)
                    return;

                // The SocketInfo keeps this token, and the bytes it has not read yet, until it is
                // released, so a fresh token takes its place in the pool: no later connection is
                // failed or read through the old SocketInfo. It goes in before the peer can see
                // the close, so a connect that follows the close finds it there.
                m_userTokenPool.Push(NewUserToken());

                try
                {
                    LogUtilServer.All.Info(userToken.SocketInfoRef.flag + " [Shutdown...] reason = " + reason);

                    // Shutting down send first lets the peer see the close before the socket is
                    // released; Close runs even if Shutdown throws.
                    userToken.ConnectSocket.Shutdown(SocketShutdown.Send);   // 很重要！禁止socket发送，这样才会响应对方Socket的close
                }
                catch (System.Exception ex)
                {
                    LogUtilServer.All.Error(ex.Message, ex);
                }
                finally
                {
                    userToken.ConnectSocket.Close();
                }

                Interlocked.Decrement(ref _clientCount); // Decrement the counter keeping track of the total number of clients connected to the server.
                // Cleared so repeated close calls stop at the null check.
                userToken.ConnectSocket = null;

                userToken.SocketInfoRef.SetFailed();

                // Frees one accept slot for the blocked accept loop; a client has no accept loop.
                if (SocketInfoType == SocketInfoType.Server)
                {
                    _maxAcceptedClients.Release(); // Free up space in the semaphore, so that the listener can accept another client now.
                }
            }
        }


        private bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Usual dispose pattern: only the first call stops the listener; socket errors raised
        /// while stopping are ignored.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    try
                    {
                        Stop();
                        if (m_listenSocket != null)
                        {
                            m_listenSocket = null;
                        }
                    }
                    catch (SocketException)
                    { }
                }
                this.disposed = true;
            }
        }
    }


}
