/*
 * Runs a listen service and a connector service in one process and checks each stage of their
 * exchange in turn. Each service gets a logic thread from StartLogic. ServerProcess answers
 * registration, heartbeat and TestRouter messages, and ClientProcess releases a semaphore for each
 * reply it sees. Main waits on those semaphores step by step and queues client sends into
 * s_clientActions so they run on the client's logic thread. A log callback counts serial
 * validation successes, and the exit code is 0 only when every wait succeeded and both sides
 * logged one.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using ClientServerCommon;
using NetMessageCommon;
using ServerCommon;

/// <summary>
/// A server and a client on 127.0.0.1 driving the library's network jobs: connect and
/// authenticate, numbered messages both ways, heartbeat, reconnect with rebind and resend, stop.
/// Each side's logic thread is the caller's part; everything else runs in the library.
/// </summary>
class Program
{
    /// <summary>
    /// Key for the client's connection and context: AddConnect registers it, and GetNetContext and
    /// CloseSocket look it up later.
    /// </summary>
    const string Mark = "proxy-1";
    /// <summary>
    /// Sent in the registration message, and the server marks its context with it as text ("1"), so
    /// a second registration with the same id finds the old context and counts as a reconnect.
    /// </summary>
    const int ServerId = 1;

    /// <summary>
    /// The server's context for one connecting client, marked by the client's serverId.
    /// </summary>
    class ProxyClientContext : NetContext
    {
        private int m_serverId;
        public ProxyClientContext(int serverId) { m_serverId = serverId; }
        public override void OnInit() { }
        /// <summary>
        /// ServerProcess looks this mark up before Bind to decide isReconnect, so every client
        /// registering with the same serverId lands on the same mark.
        /// </summary>
        public override string OnGetNetContextMark() { return m_serverId.ToString(); }
        /// <summary>
        /// Reports the two registration types as auth messages, the same two the client adds with
        /// AddAuthingMessageType.
        /// </summary>
        public override bool OnIsAuthNetMessage(NetMessage msg) { return IsAuthMessage(msg.MessageId); }
        public override void OnBeforeCheckNetContextWaitSendMessage() { }
    }

    static bool IsAuthMessage(MessageType type)
    {
        return type == MessageType.REGISTER_PROXY_SERVER_CLIENT || type == MessageType.REGISTER_PROXY_SERVER_CLIENT_CALL_BACK;
    }

    /// <summary>
    /// Called once per argument, so each of the four SetMessageRegister arguments is its own
    /// instance. Each holds the framework messages its constructor registers plus the three example
    /// messages.
    /// </summary>
    static MessageRegister NewRegister()
    {
        MessageRegister register = new MessageRegister();
        register.register<RegisterProxyServerClient>(MessageType.REGISTER_PROXY_SERVER_CLIENT);
        register.register<RegisterProxyServerClientCallBack>(MessageType.REGISTER_PROXY_SERVER_CLIENT_CALL_BACK);
        register.register<TestRouter>(MessageType.TEST_ROUTER);
        return register;
    }

    /// <summary>
    /// Volatile because both logic threads read it on every pass while Main clears it at the end;
    /// clearing it ends both loops.
    /// </summary>
    static volatile bool s_running = true;
    /// <summary>
    /// Work Main hands to the client's logic thread; each pass drains it completely before
    /// selecting a socket.
    /// </summary>
    static ConcurrentQueue<Action> s_clientActions = new ConcurrentQueue<Action>();
    /// <summary>
    /// Counting signals: s_callBacks gets one release per registration callback, s_answers one per
    /// TestRouter the client receives, and s_feedback only one, for the first heartbeat feedback.
    /// Each Wait takes one count.
    /// </summary>
    static SemaphoreSlim s_callBacks = new SemaphoreSlim(0), s_answers = new SemaphoreSlim(0), s_feedback = new SemaphoreSlim(0);
    /// <summary>
    /// Incremented from the log callback, which may run on any logging thread, hence Interlocked;
    /// Main expects 2, one per side.
    /// </summary>
    static int s_validateSuccess;

    static int Main(string[] args)
    {
        // Defaults to 9100; a non-numeric first argument makes int.Parse throw before anything
        // starts.
        int port = args.Length > 0 ? int.Parse(args[0]) : 9100;
        string logPath = Path.GetFullPath("logs");
        LogUtilServer.Init(logPath);
        // Runs for every logged line, on the logging thread, after the line is written; a
        // substring match is the only way the example observes serial validation.
        LogUtilServer.SetOnLogCallback(line => { if (line.Contains("ValidateLastSendSerialNumber success.")) Interlocked.Increment(ref s_validateSuccess); });
        Console.WriteLine("library logs: " + logPath);

        SocketListenService server = new SocketListenService();
        server.SetListenIpAndPort(IPAddress.Loopback, port);
        server.SetSleepTime(2);
        server.SetMessageRegister(NewRegister(), NewRegister());
        server.SetNetChannel(NetChannel.GameServer);
        // On failure the program exits with 1 before any logic thread or client exists.
        if (!server.Start())
        {
            Console.WriteLine("server failed to listen on 127.0.0.1:" + port);
            return 1;
        }
        // The server's per-pass work is the three NetContextManager checks, each given the current
        // time read on that pass.
        StartLogic(server.SocketInfoManager, socketInfo => ServerProcess(server.NetContextManager, socketInfo), () =>
        {
            server.NetContextManager.CheckSocketInfoDisconnect();
            server.NetContextManager.CheckNeedRemoveNetContext(TimeUtil.NowDateTime());
            server.NetContextManager.CheckRemoveNetContext(TimeUtil.NowDateTime());
        });

        SocketConnectorService client = new SocketConnectorService();
        client.SetSleepTime(2);
        client.SetHeartBeatIntervalTime(1);
        client.SetMessageRegister(NewRegister(), NewRegister());
        client.SetNetChannel(NetChannel.ProxyServer);
        client.AddAuthingMessageType(MessageType.REGISTER_PROXY_SERVER_CLIENT);
        client.AddAuthingMessageType(MessageType.REGISTER_PROXY_SERVER_CLIENT_CALL_BACK);
        client.Start();
        // Draining s_clientActions here makes SendTestRouter and CloseSocket run on the thread
        // that owns the client's context.
        StartLogic(client.SocketInfoManager, ClientProcess, () =>
        {
            Action action;
            while (s_clientActions.TryDequeue(out action))
            {
                action();
            }
        });
        // The RegisterProxyServerClient given here is what ServerProcess expects; its callback
        // reply releases s_callBacks, which step 1 waits on.
        client.AddConnect(Mark, "127.0.0.1", port, true, new RegisterProxyServerClient() { serverId = ServerId });

        // When step 1 times out, all later steps are skipped and Main goes straight to stopping
        // the services.
        bool ok = Wait(s_callBacks, "step 1: connect and authenticate");
        NetContext clientContext = client.GetNetContext(Mark);
        if (ok)
        {
            Console.WriteLine("step 1: client context " + clientContext.Guid + " " + clientContext.NetContextStatus);
            for (int i = 1; i <= 3; i++)
            {
                // A copy per iteration: the lambdas run later, on the logic thread, and capturing
                // i itself would share one variable that reads 4 by then, so every message would
                // say "message 4".
                int n = i;
                s_clientActions.Enqueue(() => SendTestRouter(clientContext, "message " + n));
            }
            // && short-circuits, so the first timeout skips the remaining waits and ok stays
            // false.
            ok = Wait(s_answers, "step 2: answer 1") && Wait(s_answers, "step 2: answer 2") && Wait(s_answers, "step 2: answer 3");
            Console.WriteLine("step 2: three TestRouter sent (serials 1 to 3) and " + (ok ? "three answers received" : "not all answered"));
            ok = ok && Wait(s_feedback, "step 3: heartbeat feedback");
        }
        if (ok)
        {
            // Queued rather than called directly, so the close also happens on the client's logic
            // thread.
            s_clientActions.Enqueue(() => client.CloseSocket(Mark));
            // Polls every 5 ms for at most 10 s; the loop ends either way, and the print shows
            // whether the disconnect was actually seen.
            DateTime until = DateTime.Now.AddSeconds(10);
            while (!clientContext.IsSocketInfoDisconnected() && DateTime.Now < until)
            {
                Thread.Sleep(5);
            }
            Console.WriteLine("step 4: link closed, context " + clientContext.Guid + " disconnected = " + clientContext.IsSocketInfoDisconnected());
            // Sent while the link is down, so step 4 needs both a new registration callback and an
            // answer to this message.
            s_clientActions.Enqueue(() => SendTestRouter(clientContext, "sent while down"));
            ok = Wait(s_callBacks, "step 4: reconnect") && Wait(s_answers, "step 4: answer to the message sent while down");
            // Reference comparison shows whether the context found after reconnecting is the same
            // object as in step 1.
            Console.WriteLine("step 4: client context " + client.GetNetContext(Mark).Guid + " (same as step 1: " + (client.GetNetContext(Mark) == clientContext) + "), ValidateLastSendSerialNumber success on " + s_validateSuccess + " of 2 sides");
            // Step 4 passes only if both server and client logged the validation success.
            ok = ok && s_validateSuccess == 2;
        }

        // Services stop first; clearing s_running afterwards ends the logic loops, and since those
        // threads are background threads, exit does not wait for them.
        XServiceManager.Instance.StopAll();
        s_running = false;
        Console.WriteLine("step 5: all services stopped");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Takes one count from signal, waiting at most 10 s; on timeout it prints which step failed
    /// and returns false.
    /// </summary>
    static bool Wait(SemaphoreSlim signal, string what)
    {
        if (signal.Wait(TimeSpan.FromSeconds(10)))
        {
            return true;
        }
        Console.WriteLine("FAILED: no " + what + " within 10 s; see the logs");
        return false;
    }

    static void SendTestRouter(NetContext context, string content)
    {
        context.sendMessage(new TestRouter() { userName = "client", userId = ServerId, testContent = content });
        // LastSendSerialNumber is read right after the send, so it shows the serial just given to
        // this message: 1, 2 and 3 for the step 2 sends.
        Console.WriteLine("client: sent TestRouter \"" + content + "\" serial " + context.LastSendSerialNumber + " context " + context.Guid);
    }

    /// <summary>
    /// One logic thread: registers once, then each pass runs eachPass, takes the next SocketInfo,
    /// hands it to process, moves its context's waiting messages to the send queue and releases
    /// it. The client's sends run here too (eachPass), since a context belongs to its logic thread.
    /// </summary>
    static void StartLogic(SocketInfoManager socketInfoManager, Action<SocketInfo> process, Action eachPass)
    {
        Thread thread = new Thread(() =>
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            // Registration happens once, before the loop, with the same thread id that select
            // receives on every pass.
            socketInfoManager.RegisterThread(threadId);
            while (s_running)
            {
                eachPass();
                SocketInfo socketInfo = socketInfoManager.select(SocketInfoSelectorType.LogicProcesser, threadId);
                if (socketInfo != null)
                {
                    process(socketInfo);
                    // Replies that process queued on the context only move to the send queue here,
                    // so this must follow process and precede UnOccupied.
                    socketInfo.CheckNetContextWaitSendMessage();
                    socketInfo.UnOccupied();
                }
                // Sleeps 2 ms on every pass, including passes that found a socket.
                Thread.Sleep(2);
            }
        });
        // Background, so these threads never keep the process alive after Main returns.
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Drains the whole receive queue in arrival order. Heartbeats and TestRouter messages are
    /// dropped while the socket has no context yet, i.e. before a registration has been bound.
    /// </summary>
    static void ServerProcess(NetContextManager netContextManager, SocketInfo socketInfo)
    {
        foreach (NetMessage msg in socketInfo.ReceiveMessageQ.DequeueList())
        {
            if (msg.MessageId == MessageType.REGISTER_PROXY_SERVER_CLIENT)
            {
                RegisterProxyServerClient register = (RegisterProxyServerClient)msg.ProbuffObject;
                ProxyClientContext context = new ProxyClientContext(register.serverId);
                // The context built above is only a candidate; the code after Bind uses bound,
                // which Bind fills with the context it actually bound.
                bool isReconnect = netContextManager.GetNetContext(context.GetNetContextMark()) != null;
                NetContext bound;
                if (netContextManager.Bind(context, socketInfo, true, isReconnect, out bound))
                {
                    bound.SetInAuthingCompleted();
                    bound.sendMessage(new RegisterProxyServerClientCallBack() { serverId = register.serverId });
                    Console.WriteLine("server: bound context " + bound.Guid + " for serverId " + register.serverId + " isReconnect = " + isReconnect);
                }
            }
            else if (msg.MessageId == MessageType.NET_HEART_BEAT && socketInfo.NetContext != null)
            {
                NetHeartBeat heartBeat = (NetHeartBeat)msg.ProbuffObject;
                // Echoes the client's timestamp as requestTimeStamp and adds the server's current
                // time as responseTimeStamp.
                socketInfo.NetContext.sendMessage(new NetHeartBeatFeedback() { requestTimeStamp = heartBeat.timeStamp, responseTimeStamp = TimeUtil.DateTimeToString(TimeUtil.NowDateTime()) });
            }
            else if (msg.MessageId == MessageType.TEST_ROUTER && socketInfo.NetContext != null)
            {
                TestRouter testRouter = (TestRouter)msg.ProbuffObject;
                Console.WriteLine("server: got TestRouter \"" + testRouter.testContent + "\" serial " + msg.SerialNumber + " context " + socketInfo.NetContext.Guid);
                // The answer keeps the sender's userId and prefixes the text, so the client prints
                // "answer to message 1" and so on.
                socketInfo.NetContext.sendMessage(new TestRouter() { userName = "server", userId = testRouter.userId, testContent = "answer to " + testRouter.testContent });
            }
        }
    }

    /// <summary>
    /// Only the client's logic thread touches it, so it needs no lock. It ensures s_feedback is
    /// released for the first feedback only.
    /// </summary>
    static bool s_feedbackPrinted;

    static void ClientProcess(SocketInfo socketInfo)
    {
        foreach (NetMessage msg in socketInfo.ReceiveMessageQ.DequeueList())
        {
            if (msg.MessageId == MessageType.SERVER_AUTH_COMPLETED)
            {
                ServerAuthCompleted authCompleted = (ServerAuthCompleted)msg.ProbuffObject;
                Console.WriteLine("client: ServerAuthCompleted isReconnect = " + authCompleted.isReconnect + ", context " + socketInfo.NetContext.Guid + " " + socketInfo.NetContext.NetContextStatus);
            }
            else if (msg.MessageId == MessageType.REGISTER_PROXY_SERVER_CLIENT_CALL_BACK)
            {
                Console.WriteLine("client: got RegisterProxyServerClientCallBack serverId " + ((RegisterProxyServerClientCallBack)msg.ProbuffObject).serverId + " serial " + msg.SerialNumber);
                s_callBacks.Release();
            }
            else if (msg.MessageId == MessageType.TEST_ROUTER)
            {
                Console.WriteLine("client: got TestRouter \"" + ((TestRouter)msg.ProbuffObject).testContent + "\" serial " + msg.SerialNumber);
                s_answers.Release();
            }
            else if (msg.MessageId == MessageType.NET_HEART_BEAT_FEEDBACK && !s_feedbackPrinted)
            {
                NetHeartBeatFeedback feedback = (NetHeartBeatFeedback)msg.ProbuffObject;
                Console.WriteLine("step 3: heartbeat feedback request " + feedback.requestTimeStamp + " response " + feedback.responseTimeStamp + " return " + feedback.returnTimeStamp);
                s_feedbackPrinted = true;
                s_feedback.Release();
            }
        }
    }
}
