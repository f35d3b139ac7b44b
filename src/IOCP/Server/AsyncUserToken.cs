/*
 * Holds the per-connection state that the IOCP controller pools: one receive and one send
 * SocketAsyncEventArgs, each over its own fixed byte array, two growable buffers for received and
 * outgoing bytes, and the connected socket. It also holds back references to the SocketInfo and
 * the controller, which are set after the token is popped. Both event args carry this token as
 * UserToken, which is how the completion handlers get back to it. A one-slot semaphore lets only
 * one send on SendEventArgs run at a time.
 */
using System.Net.Sockets;
namespace IOCP.Server
{
    /// <summary>
    /// Represents the token kept by the server for each client.
    /// </summary>
    public class AsyncUserToken
    {
        private ServerCommon.SocketInfo m_socketInfoRef = null;
        public ServerCommon.SocketInfo SocketInfoRef
        {
            get
            {
                return m_socketInfoRef;
            }
        }
        //----------------------------------------------------------------
        private AsyncIOCPController m_asyncIOCPServer;
        public AsyncIOCPController AsyncIOCPServer
        {
            get
            {
                return m_asyncIOCPServer;
            }
        }
        //----------------------------------------------------------------
        private System.Threading.Semaphore m_sendBuffSemaphore = new System.Threading.Semaphore(1,1);
        /// <summary>
        /// Send takes this slot before each SendAsync and ProcessSend gives it back, so a second
        /// Send waits until the first one completes.
        /// </summary>
        public System.Threading.Semaphore SendBuffSemaphore
        {
            get { return m_sendBuffSemaphore; }
            set { m_sendBuffSemaphore = value; }
        }
        //----------------------------------------------------------------
        private SocketAsyncEventArgs _receiveEventArgs;                //接受数据缓冲区
        public SocketAsyncEventArgs ReceiveEventArgs
        {
            get
            {
                return _receiveEventArgs;
            }
            set
            {
                _receiveEventArgs = value;
            }
        }
        private SocketAsyncEventArgs _sendEventArgs;                   //发送数据缓冲区
        /// <summary>
        /// Send copies the outgoing bytes into this args' buffer at its Offset and sets its count
        /// to their length before calling SendAsync.
        /// </summary>
        public SocketAsyncEventArgs SendEventArgs
        {
            get
            {
                return _sendEventArgs;
            }
            set
            {
                _sendEventArgs = value;
            }
        }
        private byte[] _asyncReceiveBuffer;                //接收的Buff数据流
        private byte[] _asyncSendBuffer;                   //发送的Buff数据流
        //----------------------------------------------------------------
        private Socket _connectSocket;                     // the socket used to send/receive messages.
        /// <summary>
        /// Null means the token is unused or closed: CloseClientSocket returns early on null, and
        /// sets this to null once it has closed the socket.
        /// </summary>
        public Socket ConnectSocket
        {
            get
            {
                return _connectSocket;
            }
            set
            {
                _connectSocket = value;
            }
        }

        private DynamicBufferManager _receiveBuffer;
        /// <summary>
        /// ProcessReceive appends each completed receive's bytes here, holding a lock on this
        /// buffer while it writes.
        /// </summary>
        public DynamicBufferManager ReceiveBuffer
        {
            get
            {
                return _receiveBuffer;
            }
            set
            {
                _receiveBuffer = value;
            }
        }
        private DynamicBufferManager _sendBuffer;
        public DynamicBufferManager SendBuffer
        {
            get
            {
                return _sendBuffer;
            }
            set
            {
                _sendBuffer = value;
            }
        }
        /// <summary>
        /// Create an AsyncUserToken instance with its fields initialized.
        /// </summary>
        public AsyncUserToken(int ReceiveBufferSize)
        {
            _connectSocket = null;

            //初始化receiveBuffer最大值
            _receiveEventArgs = new SocketAsyncEventArgs();
            _receiveEventArgs.UserToken = this;//接收数据时，可以取出userToken;
            // ReceiveBufferSize sizes both fixed arrays, the send one included; with 4096, each
            // args gets a 4096-byte window starting at offset 0.
            _asyncReceiveBuffer = new byte[ReceiveBufferSize];
            _receiveEventArgs.SetBuffer(_asyncReceiveBuffer, 0, _asyncReceiveBuffer.Length);
            //初始化sendBuffer最大值
            _sendEventArgs = new SocketAsyncEventArgs();
            _sendEventArgs.UserToken = this;//发送数据时，可以取出userToken;
            _asyncSendBuffer = new byte[ReceiveBufferSize];
            _sendEventArgs.SetBuffer(_asyncSendBuffer, 0, _asyncSendBuffer.Length);

            // These growable buffers start at SocketParam.SEND_BUFF_LEN, whatever size the
            // constructor was given.
            _receiveBuffer = new DynamicBufferManager(ClientServerCommon.SocketParam.SEND_BUFF_LEN);
            _sendBuffer = new DynamicBufferManager(ClientServerCommon.SocketParam.SEND_BUFF_LEN);
        }
        public void SetSocketInfo(ServerCommon.SocketInfo socketInfo)
        {
            m_socketInfoRef = socketInfo;
        }
        public void SetAsyncIOCPServer(AsyncIOCPController asyncIOCPServer)
        {
            m_asyncIOCPServer = asyncIOCPServer;
        }
    }
}
