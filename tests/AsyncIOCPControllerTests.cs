/*
 * Drives the IOCP socket layer over real loopback sockets and judges it from the peer's end. One
 * test connects a client-mode controller three times in a row to a bare TcpListener. The other two
 * run a Loopback in AsyncEvent mode: one sends a megabyte from a second thread while the test
 * thread reads it, and one stops the listen service while peers send and connect. A zero-byte read
 * counts as the controller closing its side, and a receive timeout counts as a link left open.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ClientServerCommon;
using IOCP.Server;
using NetMessageCommon;
using ServerCommon;
using Xunit;

public class AsyncIOCPControllerTests
{
    [Fact]
    public void ClientConnectsAndGetsItsOnlyTokenBackEachTimeThePeerCloses()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint before
        // connecting.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            IPEndPoint endPoint = (IPEndPoint)listener.LocalEndpoint;
            AsyncIOCPController controller = new AsyncIOCPController(SocketInfoType.Client);
            // One controller serves all three rounds, and each round starts only after the
            // previous peer's link was closed.
            controller.InitClient(new SocketConnectorService(), 1);

            for (int round = 1; round <= 3; round++)
            {
                controller.Connect(endPoint, Loopback.Mark, "127.0.0.1", endPoint.Port);
                using (Socket peer = listener.AcceptSocket())
                {
                    // The controller answers the peer's close by closing its own side.
                    peer.Shutdown(SocketShutdown.Send);
                    // Without the timeout, a controller that never closed would hang Receive; with
                    // it, Receive throws and the test fails.
                    peer.ReceiveTimeout = 5000;
                    Assert.Equal(0, peer.Receive(new byte[1]));
                }
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void ServerSendsCallsQuickerThanTheSocketTakesThemWholeAndInOrder()
    {
        Loopback.InMode(SocketModuleType.AsyncEvent, () =>
        {
            using (Loopback loopback = new Loopback())
            using (TcpClient peer = new TcpClient("127.0.0.1", loopback.Port))
            {
                // Waits until the server has accepted the peer, so the token read next exists.
                Assert.True(loopback.Pump(() => loopback.Server.SocketInfoManager.ClientSocketList.Count == 1));
                AsyncUserToken token = loopback.Server.SocketInfoManager.ClientSocketList[0].AsyncUserTokenRef;
                // Far more than the socket buffers hold, so later calls meet a send still pending.
                byte[][] chunks = Enumerable.Range(0, 1000).Select(i => Enumerable.Repeat((byte)i, 1000).ToArray()).ToArray();
                Exception failure = null;
                // Sending runs on its own thread so the test thread reads at the same time; any
                // exception is kept in failure and checked after Join.
                Thread sender = new Thread(() =>
                {
                    try
                    {
                        foreach (byte[] chunk in chunks)
                        {
                            token.AsyncIOCPServer.Send(token.SendEventArgs, chunk);
                        }
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                }) { IsBackground = true };
                sender.Start();

                byte[] received = new byte[chunks.Length * 1000];
                peer.ReceiveTimeout = 5000;
                int total = 0;
                while (total < received.Length)
                {
                    // Read can return fewer bytes than asked, so the offset advances by each
                    // result; a zero means the server closed the link early, and the message
                    // reports how far it got.
                    int read = peer.GetStream().Read(received, total, received.Length - total);
                    Assert.True(read > 0, "closed after " + total + " bytes: " + failure);
                    total += read;
                }
                Assert.True(sender.Join(5000));
                Assert.Null(failure);
                // Chunk i is 1000 bytes of (byte)i, so comparing against the flattened chunks
                // checks that no bytes were lost and that chunks kept their order; chunk 256 wraps
                // back to 0.
                Assert.Equal(chunks.SelectMany(c => c), received);
            }
        });
    }

    [Fact]
    public void ServerStopWhilePeersKeepConnectingAndSendingClosesEveryLink()
    {
        // A receive that completes with data, or an accept that completes, just as Stop closes
        // the socket posts again on the closed socket; ten rounds meet both in nearly every run.
        Loopback.InMode(SocketModuleType.AsyncEvent, () =>
        {
            for (int round = 1; round <= 10; round++)
            {
                using (Loopback loopback = new Loopback())
                {
                    TcpClient[] peers = Enumerable.Range(0, 20).Select(i => new TcpClient("127.0.0.1", loopback.Port)).ToArray();
                    Assert.True(loopback.Pump(() => loopback.Server.SocketInfoManager.ClientSocketList.Count == peers.Length));
                    foreach (TcpClient peer in peers)
                    {
                        new Thread(() =>
                        {
                            try
                            {
                                // Sends until the closed link makes Send throw, which is the
                                // expected end of this thread.
                                while (true) { peer.Client.Send(new byte[64]); }
                            }
                            catch (Exception) { }
                        }) { IsBackground = true }.Start();
                    }
                    bool stopped = false;
                    Thread connecting = new Thread(() =>
                    {
                        while (!stopped)
                        {
                            try
                            {
                                // Keeps accepts in flight around Stop; a refused connect after
                                // Stop only restarts the loop.
                                new TcpClient("127.0.0.1", loopback.Port).Close();
                            }
                            catch (SocketException) { }
                        }
                    });
                    connecting.Start();
                    Thread.Sleep(20);

                    loopback.Server.Stop();
                    // The extra pause keeps connects arriving after Stop, where they meet a closed
                    // listener.
                    Thread.Sleep(20);
                    stopped = true;
                    connecting.Join();
                    foreach (TcpClient peer in peers)
                    {
                        SocketError end = SocketError.Success;
                        peer.ReceiveTimeout = 5000;
                        try
                        {
                            // Drains until Receive returns 0; a reset throws instead, and its
                            // error code is kept.
                            while (peer.Client.Receive(new byte[64]) > 0) { }
                        }
                        catch (SocketException e)
                        {
                            end = e.SocketErrorCode;
                        }
                        peer.Close();
                        // A clean close and a reset both pass; only a timeout, meaning the server
                        // left the link open for five seconds, fails.
                        Assert.NotEqual(SocketError.TimedOut, end);
                    }
                }
            }
        });
    }
}
