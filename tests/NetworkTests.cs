/*
 * End-to-end tests over real local TCP links set up by Loopback. Loopback pairs a server with a
 * connector, records what each side received, and keeps ServerBinds, one flag per server-side
 * bind. The flag is false for the first bind and true for the reconnect rebinds in the reconnect
 * test. Every wait goes through loopback.Pump, and its result is asserted, so a condition not met
 * in time fails the test. The tests cover both socket module types, authentication, serial
 * numbering, reconnect with redelivery, silent-client release, shutdown, refused connects, bursts
 * larger than the buffers, repair resends and link release.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ClientServerCommon;
using NetMessageCommon;
using ServerCommon;
using Xunit;

public class NetworkTests
{
    /// <summary>
    /// Only the content varies, so the content order shows the delivery order.
    /// </summary>
    private static TestRouter Router(string content)
    {
        return new TestRouter() { userName = "test", userId = 1, testContent = content };
    }

    /// <summary>
    /// Serial numbers of received messages of one type, in arrival order.
    /// </summary>
    private static int[] Serials(System.Collections.Generic.List<NetMessage> received, MessageType type)
    {
        return received.Where(m => m.MessageId == type).Select(m => m.SerialNumber).ToArray();
    }

    /// <summary>
    /// Runs once per socket module type. InMode applies that type for the body.
    /// </summary>
    [Theory]
    [InlineData(SocketModuleType.AsyncEvent)]
    [InlineData(SocketModuleType.AsyncSocket)]
    public void ClientAuthenticatesAndMessagesGoBothWaysInSerialOrder(SocketModuleType socketModuleType)
    {
        Loopback.InMode(socketModuleType, () =>
        {
            using (Loopback loopback = new Loopback())
            {
                loopback.Connect();
                Assert.True(loopback.Pump(loopback.Authed));
                Assert.Equal(NetContextStatus.Authed, loopback.ClientContext.NetContextStatus);
                Assert.Equal(new[] { false }, loopback.ServerBinds);

                loopback.ClientContext.sendMessage(Router("one"));
                loopback.ClientContext.sendMessage(Router("two"));
                Assert.True(loopback.Pump(() => loopback.ServerReceived.Count(m => m.MessageId == MessageType.TEST_ROUTER) == 2));
                loopback.ServerContext.sendMessage(Router("answer"));
                Assert.True(loopback.Pump(() => loopback.ClientReceived.Any(m => m.MessageId == MessageType.TEST_ROUTER)));

                Assert.Equal(new[] { 1, 2 }, Serials(loopback.ServerReceived, MessageType.TEST_ROUTER));
                Assert.Equal(new[] { "one", "two" }, loopback.ServerReceived.Where(m => m.MessageId == MessageType.TEST_ROUTER).Select(m => ((TestRouter)m.ProbuffObject).testContent));
                // Each direction numbers its own sends from 1. The server's auth answer takes
                // serial 1, so its TEST_ROUTER reply is serial 2, while the client's two messages
                // are 1 and 2.
                Assert.Equal(new[] { 1 }, Serials(loopback.ClientReceived, MessageType.REGISTER_PROXY_SERVER_CLIENT_CALL_BACK));
                Assert.Equal(new[] { 2 }, Serials(loopback.ClientReceived, MessageType.TEST_ROUTER));
            }
        });
    }

    [Fact]
    public void ReconnectRebindsTheOldContextsAndDeliversWhatWasSentWhileDown()
    {
        const int rounds = 20;
        using (Loopback loopback = new Loopback())
        {
            loopback.Connect();
            Assert.True(loopback.Pump(loopback.Authed));
            NetContext clientContext = loopback.ClientContext;
            NetContext serverContext = loopback.ServerContext;
            clientContext.sendMessage(Router("before"));
            Assert.True(loopback.Pump(() => loopback.ServerReceived.Any(m => m.MessageId == MessageType.TEST_ROUTER)));

            // Every round closes the link right after the last one was rebuilt, so each new link
            // meets what the closed one left behind on both sides.
            for (int round = 1; round <= rounds; round++)
            {
                // Only the socket is closed, not the context. The message sent while down must
                // arrive after the link is rebuilt without any help from the test.
                loopback.Client.CloseSocket(Loopback.Mark);
                Assert.True(loopback.Pump(() => clientContext.IsSocketInfoDisconnected()), "down in round " + round);
                clientContext.sendMessage(Router("while down " + round));
                // The expected count is round + 1 because the "before" message is also counted.
                Assert.True(loopback.Pump(() => loopback.ServerReceived.Count(m => m.MessageId == MessageType.TEST_ROUTER) == round + 1), "delivered in round " + round);
            }
            // A message delivered twice, or a link built twice, would show within this pause.
            loopback.Pump(() => false, 0.3);

            // One fresh bind plus exactly one rebind per round, 21 in all. An extra link would add
            // a flag.
            Assert.Equal(new[] { false }.Concat(Enumerable.Repeat(true, rounds)), loopback.ServerBinds);
            Assert.Same(clientContext, loopback.ClientContext);
            Assert.Same(serverContext, loopback.ServerContext);
            Assert.Equal(NetContextStatus.Authed, clientContext.NetContextStatus);
            Assert.False(clientContext.IsSocketInfoDisconnected());
            // Serials 1 to 21 with no gap or repeat show that nothing was lost or delivered twice
            // across the 20 reconnects.
            Assert.Equal(Enumerable.Range(1, rounds + 1), Serials(loopback.ServerReceived, MessageType.TEST_ROUTER));
            Assert.Equal(new[] { "before" }.Concat(Enumerable.Range(1, rounds).Select(r => "while down " + r)), loopback.ServerReceived.Where(m => m.MessageId == MessageType.TEST_ROUTER).Select(m => ((TestRouter)m.ProbuffObject).testContent));
        }
    }

    /// <summary>
    /// Writes a framed one-message packet straight onto a raw TcpClient, bypassing the connector,
    /// with a register made for this call.
    /// </summary>
    private static void Send(TcpClient peer, NetMessage msg)
    {
        byte[] bytes = NetTools.encodeNetMessage2StreamSendPackage(new System.Collections.Generic.List<NetMessage>() { msg }, Loopback.NewRegister().ProbuffRegister).ToArray();
        peer.GetStream().Write(bytes, 0, bytes.Length);
    }

    [Fact]
    public void InAsyncEventModeWhatAPeerSendsJustBeforeItClosesIsReadBeforeTheLinkIsReleased()
    {
        Loopback.InMode(SocketModuleType.AsyncEvent, () =>
        {
            using (Loopback loopback = new Loopback())
            {
                // Each round a bound peer sends its serial sync and closes at once, so the bytes
                // and the close reach the server together.
                for (int round = 1; round <= 5; round++)
                {
                    using (TcpClient peer = new TcpClient("127.0.0.1", loopback.Port))
                    {
                        // Registering as server 1 makes the raw peer a bound link. The wait checks
                        // that this round's bind has been counted.
                        Send(peer, new NetMessage(MessageType.REGISTER_PROXY_SERVER_CLIENT, new RegisterProxyServerClient() { serverId = 1 }, 1));
                        Assert.True(loopback.Pump(() => loopback.ServerBinds.Count == round));
                        Send(peer, new NetMessage(MessageType.SYNC_LAST_SEND_SERIAL_NUMBER, new SyncLastSendSerialNumber() { sendNetContextGuid = "peer " + round }, 0));
                        // Shutting down the send side right after the sync makes the close follow
                        // the data at once.
                        peer.Client.Shutdown(SocketShutdown.Send);
                        Assert.True(loopback.Pump(() => loopback.Server.SocketInfoManager.ClientSocketList.Count == 0));
                    }
                    // The guid from this round's sync shows its bytes were processed before the
                    // link was released.
                    Assert.Equal("peer " + round, loopback.ServerContext.NetContextGuidOfLastReceiveSerailNumber);
                }
            }
        });
    }

    [Fact]
    public void ServerFailsAndReleasesAConnectionThatSendsNoHeartbeat()
    {
        using (Loopback loopback = new Loopback(0.2))
        using (TcpClient silent = new TcpClient("127.0.0.1", loopback.Port))
        {
            // The silent client is first listed and then dropped without ever sending.
            Assert.True(loopback.Pump(() => loopback.Server.SocketInfoManager.ClientSocketList.Count == 1));
            Assert.True(loopback.Pump(() => loopback.Server.SocketInfoManager.ClientSocketList.Count == 0));
            silent.ReceiveTimeout = 5000;
            // The read timeout turns a hang into a failure. A read of 0 bytes means the server
            // closed its end.
            Assert.Equal(0, silent.GetStream().Read(new byte[1], 0, 1));
        }
    }

    [Fact]
    public void ServerStopClosesItsLinksAndStopAllReturns()
    {
        using (Loopback loopback = new Loopback())
        using (TcpClient plain = new TcpClient("127.0.0.1", loopback.Port))
        {
            loopback.Connect();
            // Two links: the authed connector and the plain TcpClient.
            Assert.True(loopback.Pump(() => loopback.Authed() && loopback.Server.SocketInfoManager.ClientSocketList.Count == 2));

            loopback.Server.Stop();
            plain.ReceiveTimeout = 5000;
            Assert.Equal(0, plain.GetStream().Read(new byte[1], 0, 1));
            // After Stop, the plain client sees the close and the connector no longer reports a
            // connection.
            Assert.True(loopback.Pump(() => !loopback.Client.HasConnectServer(Loopback.Mark)));

            // StopAll runs on a background thread joined with a 10-second limit. A hang therefore
            // fails the test, and a stuck thread cannot keep the process alive.
            Thread stopAll = new Thread(XServiceManager.Instance.StopAll) { IsBackground = true };
            stopAll.Start();
            Assert.True(stopAll.Join(10000));
        }
    }

    [Fact]
    public void RefusedConnectIsNotALiveLinkAndConnectsOnceTheServerListens()
    {
        using (Loopback loopback = new Loopback(listen: false))
        {
            loopback.Connect();
            string lastError = null;
            // Assigning inside the lambda keeps the error that ended the wait for the checks
            // below.
            Assert.True(loopback.Pump(() => (lastError = loopback.Client.GetLastError()) != null));
            Assert.Equal(SocketConnectorService.SOCKET_CONNECT_FAILED, lastError);
            // A refused connect must not count as a live link. After Listen, the connector reaches
            // the server and authenticates with no new Connect call.
            Assert.False(loopback.Client.HasConnectServer(Loopback.Mark));

            loopback.Listen();
            Assert.True(loopback.Pump(loopback.Authed));
            Assert.True(loopback.Client.HasConnectServer(Loopback.Mark));
        }
    }

    /// <summary>
    /// The caller owns and disposes the returned loopback.
    /// </summary>
    private static Loopback AuthedWithBurst(int count)
    {
        Loopback loopback = new Loopback();
        loopback.Connect();
        Assert.True(loopback.Pump(loopback.Authed));
        // Queued together, these leave in one packet of about 11 KB, far above the 1 KB buffers.
        for (int i = 1; i <= count; i++)
        {
            loopback.ServerContext.sendMessage(Router("burst " + i));
        }
        Assert.True(loopback.Pump(() => loopback.ClientReceived.Count(m => m.MessageId == MessageType.TEST_ROUTER) == count));
        return loopback;
    }

    [Fact]
    public void ABurstLargerThanTheSocketBufferArrivesWholeAndInOrder()
    {
        using (Loopback loopback = AuthedWithBurst(150))
        {
            // Serial 1 is the auth answer, so the 150 burst messages carry serials 2 to 151.
            Assert.Equal(Enumerable.Range(2, 150), Serials(loopback.ClientReceived, MessageType.TEST_ROUTER));
            Assert.Equal(Enumerable.Range(1, 150).Select(i => "burst " + i), loopback.ClientReceived.Where(m => m.MessageId == MessageType.TEST_ROUTER).Select(m => ((TestRouter)m.ProbuffObject).testContent));
        }
    }

    [Fact]
    public void RepairAfterMoreMessagesThanTheCacheHoldsResendsTheNewest()
    {
        // The auth answer is serial 1, so the burst ends at serial 150.
        using (Loopback loopback = AuthedWithBurst(149))
        {
            NetContext client = loopback.ClientContext;
            // Marks the client as having received up to 145 so that the repair request resends the
            // tail.
            client.SetLastReceivedSerialNumber(145, MessageType.TEST_ROUTER, client.NetContextGuidOfLastReceiveSerailNumber);
            client.SetNeedRequestRepairSendMessage(new RequestRepairSendMessage() { lastReceiveSerialNumber = 145 });

            // The server resends 146 to 150, adding five to the 149 already received, for 154.
            Assert.True(loopback.Pump(() => loopback.ClientReceived.Count(m => m.MessageId == MessageType.TEST_ROUTER) == 154));
            Assert.Equal(new[] { 146, 147, 148, 149, 150 }, Serials(loopback.ClientReceived, MessageType.TEST_ROUTER).Skip(149));
            Assert.Equal(150, client.LastReceiveSerialNumber);

            // The cache holds serials 51 to 150, so serial 50 at the start of this repair is gone;
            // the rest is resent on the same link.
            client.SetLastReceivedSerialNumber(50, MessageType.TEST_ROUTER, client.NetContextGuidOfLastReceiveSerailNumber);
            // This repair can send back only what the cache still holds: 51 to 150, which is 100
            // messages, bringing the total to 254.
            client.SetNeedRequestRepairSendMessage(new RequestRepairSendMessage() { lastReceiveSerialNumber = 49 });
            Assert.True(loopback.Pump(() => loopback.ClientReceived.Count(m => m.MessageId == MessageType.TEST_ROUTER) == 254));
            Assert.Equal(Enumerable.Range(51, 100), Serials(loopback.ClientReceived, MessageType.TEST_ROUTER).Skip(154));
            // Repairs reuse the existing link, so there is still only the single first bind.
            Assert.Equal(new[] { false }, loopback.ServerBinds);
        }
    }

    [Fact]
    public void TwoListenServicesInAsyncSocketModeEachKeepTheirOwnListener()
    {
        Loopback.InMode(SocketModuleType.AsyncSocket, () =>
        {
            using (Loopback first = new Loopback())
            {
                // The second service is disposed first. The plain connection then proves the first
                // service still has its own working listener.
                using (Loopback second = new Loopback())
                {
                    first.Connect();
                    second.Connect();
                    Assert.True(first.Pump(first.Authed));
                    Assert.True(second.Pump(second.Authed));
                }
                using (TcpClient plain = new TcpClient("127.0.0.1", first.Port))
                {
                    // Two links: the first connector and the plain client.
                    Assert.True(first.Pump(() => first.Server.SocketInfoManager.ClientSocketList.Count == 2));
                }
            }
        });
    }

    [Fact]
    public void InAsyncSocketModeTheServerReleasesALinkSoonAfterTheConnectorDisconnects()
    {
        Loopback.InMode(SocketModuleType.AsyncSocket, () =>
        {
            using (Loopback loopback = new Loopback())
            {
                loopback.Connect();
                Assert.True(loopback.Pump(loopback.Authed));

                loopback.Client.Disconnect(Loopback.Mark);
                // The second Pump argument gives a longer wait than the other calls for the server
                // to notice the disconnect.
                Assert.True(loopback.Pump(() => loopback.Server.SocketInfoManager.ClientSocketList.Count == 0, 5));
            }
        });
    }
}
