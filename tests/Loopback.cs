/*
 * Each test builds a Loopback, calls Connect or sends through the contexts, then calls Pump until
 * a condition holds. Step does the per-side work: it takes a SocketInfo for the test thread and
 * collects its messages. On the server it binds a ProxyClientContext on registration and answers
 * heartbeats, then it flushes sends and releases the SocketInfo. Dispose stops the client before
 * the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ClientServerCommon;
using NetMessageCommon;
using ServerCommon;

/// <summary>
/// A listen service and a connector on 127.0.0.1 at a free port. The test thread plays both
/// logic threads: Pump selects each side's connections, records what arrived, binds the server's
/// contexts and answers heartbeats, as a caller of the library does.
/// </summary>
public class Loopback : IDisposable
{
    /// <summary>
    /// The connection key given to AddConnect and looked up by ClientContext.
    /// </summary>
    public const string Mark = "proxy-1";

    public class ProxyClientContext : NetContext
    {
        public override void OnInit() { }
        /// <summary>
        /// Mark "1" is the key that ServerContext and Step's reconnect check look up, so every bind
        /// shares it.
        /// </summary>
        public override string OnGetNetContextMark() { return "1"; }
        public override bool OnIsAuthNetMessage(NetMessage msg) { return msg.MessageId == MessageType.REGISTER_PROXY_SERVER_CLIENT; }
        public override void OnBeforeCheckNetContextWaitSendMessage() { }
    }

    public SocketListenService Server = new SocketListenService();
    public SocketConnectorService Client = new SocketConnectorService();
    public List<NetMessage> ServerReceived = new List<NetMessage>();
    public List<NetMessage> ClientReceived = new List<NetMessage>();
    /// <summary>
    /// One entry per successful bind, holding its reconnect flag, so a first bind records false and
    /// a later one true.
    /// </summary>
    public List<bool> ServerBinds = new List<bool>();
    public int Port;
    /// <summary>
    /// The constructing thread's id, registered with both managers and passed to every select in
    /// Step.
    /// </summary>
    private int m_threadId = Thread.CurrentThread.ManagedThreadId;

    public static MessageRegister NewRegister()
    {
        // A fresh register holding the three message types the tests send, made once per direction
        // and side.
        MessageRegister register = new MessageRegister();
        register.register<RegisterProxyServerClient>(MessageType.REGISTER_PROXY_SERVER_CLIENT);
        register.register<RegisterProxyServerClientCallBack>(MessageType.REGISTER_PROXY_SERVER_CLIENT_CALL_BACK);
        register.register<TestRouter>(MessageType.TEST_ROUTER);
        return register;
    }

    public Loopback(double serverHeartBeatIntervalTime = 30, bool listen = true)
    {
        // A probe bound to port 0 learns a free port number, then releases it for the server.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Client.SetSleepTime(2);
        Client.SetHeartBeatIntervalTime(1);
        Client.SetMessageRegister(NewRegister(), NewRegister());
        Client.SetNetChannel(NetChannel.ProxyServer);
        Client.AddAuthingMessageType(MessageType.REGISTER_PROXY_SERVER_CLIENT);
        Client.AddAuthingMessageType(MessageType.REGISTER_PROXY_SERVER_CLIENT_CALL_BACK);
        Client.Start();
        Client.SocketInfoManager.RegisterThread(m_threadId);

        Server.SetHeartBeatIntervalTime(serverHeartBeatIntervalTime);
        if (listen)
        {
            Listen();
        }
    }

    /// <summary>
    /// Runs body with the library's socket mode set to mode, and puts the old mode back after.
    /// </summary>
    public static void InMode(SocketModuleType mode, Action body)
    {
        SocketModuleType saved = SocketConstant.SocketModuleType;
        SocketConstant.SocketModuleType = mode;
        try
        {
            body();
        }
        finally
        {
            SocketConstant.SocketModuleType = saved;
        }
    }

    public void Listen()
    {
        Server.SetListenIpAndPort(IPAddress.Loopback, Port);
        Server.SetSleepTime(2);
        Server.SetMessageRegister(NewRegister(), NewRegister());
        Server.SetNetChannel(NetChannel.GameServer);
        // Start reports failure by returning false; the exception names the port.
        if (!Server.Start())
        {
            throw new Exception("listen failed on " + Port);
        }
        Server.SocketInfoManager.RegisterThread(m_threadId);
    }

    public bool Authed()
    {
        // The callback only arrives after Step's server branch has bound the registering context.
        return ClientReceived.Any(m => m.MessageId == MessageType.REGISTER_PROXY_SERVER_CLIENT_CALL_BACK);
    }

    public NetContext ClientContext { get { return Client.GetNetContext(Mark); } }
    public NetContext ServerContext { get { return Server.NetContextManager.GetNetContext("1"); } }

    public void Connect()
    {
        Client.AddConnect(Mark, "127.0.0.1", Port, true, new RegisterProxyServerClient() { serverId = 1 });
    }

    /// <summary>
    /// Runs both logic sides until done holds, for at most the given seconds.
    /// </summary>
    public bool Pump(Func<bool> done, double seconds = 10)
    {
        // Steps the server, then the client, on each pass, tests done after both, and sleeps 2 ms;
        // false means the deadline passed first.
        DateTime until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            Step(Server.SocketInfoManager, ServerReceived, true);
            Step(Client.SocketInfoManager, ClientReceived, false);
            if (done())
            {
                return true;
            }
            Thread.Sleep(2);
        }
        return false;
    }

    private void Step(SocketInfoManager socketInfoManager, List<NetMessage> received, bool isServer)
    {
        // A null result ends the step; otherwise UnOccupied releases the SocketInfo after its
        // messages and sends are handled.
        SocketInfo socketInfo = socketInfoManager.select(SocketInfoSelectorType.LogicProcesser, m_threadId);
        if (socketInfo == null)
        {
            return;
        }
        foreach (NetMessage msg in socketInfo.ReceiveMessageQ.DequeueList())
        {
            received.Add(msg);
            if (isServer && msg.MessageId == MessageType.REGISTER_PROXY_SERVER_CLIENT)
            {
                // A context already under mark "1" makes this registration a reconnect.
                bool isReconnect = Server.NetContextManager.GetNetContext("1") != null;
                NetContext bound;
                // On success, bound is the context left in place, which on reconnect is the old
                // one; it is marked authed before the callback is queued.
                if (Server.NetContextManager.Bind(new ProxyClientContext(), socketInfo, true, isReconnect, out bound))
                {
                    bound.SetInAuthingCompleted();
                    bound.sendMessage(new RegisterProxyServerClientCallBack() { serverId = 1 });
                    ServerBinds.Add(isReconnect);
                }
            }
            else if (isServer && msg.MessageId == MessageType.NET_HEART_BEAT && socketInfo.NetContext != null)
            {
                // Heartbeats are answered only once a context is bound, echoing the request's
                // timestamp.
                socketInfo.NetContext.sendMessage(new NetHeartBeatFeedback() { requestTimeStamp = ((NetHeartBeat)msg.ProbuffObject).timeStamp, responseTimeStamp = "now" });
            }
        }
        // Flushes what the handlers above queued, so replies leave in the same step.
        socketInfo.CheckNetContextWaitSendMessage();
        socketInfo.UnOccupied();
        if (isServer)
        {
            // Server-only housekeeping runs in this order: note disconnected sockets, move
            // timed-out contexts to wait-remove, then remove those past their limit.
            Server.NetContextManager.CheckSocketInfoDisconnect();
            Server.NetContextManager.CheckNeedRemoveNetContext(TimeUtil.NowDateTime());
            Server.NetContextManager.CheckRemoveNetContext(TimeUtil.NowDateTime());
        }
    }

    public void Dispose()
    {
        Client.Stop();
        Server.Stop();
    }
}
