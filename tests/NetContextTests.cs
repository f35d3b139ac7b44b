/*
 * Tests NetContext's serial numbering, receive check and send caches, and how NetContextManager
 * binds a context to a socket info and later removes it. Contexts come from Context, which binds a
 * NetContextSocketConnector with a given mark to a socket info that has no socket. That socket
 * info uses one message register for both directions. The Bind tests cover four cases: a new mark,
 * an old context still authing, an authed old context replaced, and an authed old context kept on
 * reconnect. The last test steps a context through the two timed removal stages.
 */
using System;
using System.Linq;
using ClientServerCommon;
using NetMessageCommon;
using ServerCommon;
using Xunit;

public class NetContextTests
{
    private static SocketInfo BareSocketInfo()
    {
        SocketInfo socketInfo = new SocketInfo();
        socketInfo.MessageRegisterSender = Loopback.NewRegister();
        socketInfo.MessageRegisterRecevier = socketInfo.MessageRegisterSender;
        return socketInfo;
    }

    private static NetContextSocketConnector Context(string mark)
    {
        NetContextSocketConnector context = new NetContextSocketConnector();
        context.SetClientMark(mark);
        // The socket info is reachable afterwards through the context's SocketInfo.
        BareSocketInfo().BindNetContext(context, false, "test");
        return context;
    }

    private static TestRouter Msg() { return new TestRouter() { userName = "u", testContent = "c" }; }

    [Fact]
    public void NumberedMessagesStartAtOneAndFrameworkMessagesGetNone()
    {
        NetContext context = Context("a");

        context.sendMessage(Msg());
        context.sendMessage(new NetHeartBeat() { timeStamp = "t" });
        context.sendMessage(Msg());

        // Application messages get 1 and 2 while the heartbeat gets 0, and only the two numbered
        // ones enter the temp cache.
        Assert.Equal(new[] { 1, 0, 2 }, context.WaitSendMessage.Select(m => m.SerialNumber));
        Assert.Equal(2, context.LastSendSerialNumber);
        Assert.Equal(2, context.TempCachedSendMessage.Count);
    }

    [Fact]
    public void ReceiveCheckAcceptsTheNextSerialAndRefusesAGap()
    {
        NetContext context = Context("a");

        Assert.True(context.SetLastReceivedSerialNumber(new NetMessage(MessageType.TEST_ROUTER, Msg(), 5)));
        Assert.True(context.SetLastReceivedSerialNumber(new NetMessage(MessageType.TEST_ROUTER, Msg(), 6)));
        // Serial 5 is taken as the first and 6 follows it, but 8 is refused because it skips 7,
        // which leaves the last serial at 6.
        Assert.False(context.SetLastReceivedSerialNumber(new NetMessage(MessageType.TEST_ROUTER, Msg(), 8)));
        // A heartbeat passes whatever its number, and it changes neither the last serial nor the
        // last type.
        Assert.True(context.SetLastReceivedSerialNumber(new NetMessage(MessageType.NET_HEART_BEAT, null, 42)));
        Assert.Equal(6, context.LastReceiveSerialNumber);
        Assert.Equal(MessageType.TEST_ROUTER, context.LastReceiveMessageType);
    }

    [Fact]
    public void TempCacheKeepsOnlyTheNewestMessages()
    {
        NetContext context = Context("a");
        int max = SocketConstant.NetContextTempCachedSendMessageMaxSize;

        for (int i = 0; i < max + 5; i++)
        {
            context.sendMessage(Msg());
        }

        // Index serial - 1 holds that serial while it is among the newest max, then null.
        Assert.Equal(max + 5, context.TempCachedSendMessage.Count);
        // If max were 10, 15 sends would leave slots 0 to 4 null and slots 5 to 14 holding serials
        // 6 to 15.
        Assert.Null(context.TempCachedSendMessage[4]);
        Assert.Equal(6, context.TempCachedSendMessage[5].SerialNumber);
        Assert.Equal(max + 5, context.TempCachedSendMessage[max + 4].SerialNumber);
    }

    [Fact]
    public void SendCacheTakesGameMessagesOnlyWhileOn()
    {
        NetContext context = Context("a");

        context.sendNetMessage(new NetMessage(MessageType.CG_ASK_REPLY, Msg()), false);
        context.TurnOnCacheSendMessage();
        context.sendNetMessage(new NetMessage(MessageType.CG_ASK_REPLY, Msg()), false);
        context.sendMessage(Msg());
        context.TurnOffCacheSendMessage();
        context.sendNetMessage(new NetMessage(MessageType.CG_ASK_REPLY, Msg()), false);

        // The first CG_ASK_REPLY goes before TurnOn and the last after TurnOff, and the TestRouter
        // sent while on is not kept, leaving only serial 2.
        Assert.Equal(new[] { 2 }, context.CachedSendMessage.Select(m => m.SerialNumber));
    }

    [Fact]
    public void BindANewMarkAddsItAndTellsThePeer()
    {
        NetContextManager manager = new NetContextManager();
        NetContextSocketConnector context = new NetContextSocketConnector();
        context.SetClientMark("a");
        SocketInfo socketInfo = BareSocketInfo();
        NetContext bound;

        // A new mark binds the given context itself, registers it, and points the socket info at
        // it.
        Assert.True(manager.Bind(context, socketInfo, true, false, out bound));

        Assert.Same(context, bound);
        Assert.Same(context, manager.GetNetContext("a"));
        Assert.Same(context, socketInfo.NetContext);
        Assert.Equal(new[] { MessageType.SERVER_AUTH_COMPLETED, MessageType.SYNC_LAST_SEND_SERIAL_NUMBER }, context.WaitSendMessage.Select(m => m.MessageId));
    }

    [Fact]
    public void BindRefusesBesideAnOldContextNotAuthed()
    {
        NetContextManager manager = new NetContextManager();
        NetContext bound;
        NetContext old = Context("a");
        manager.AddNetContext(old);
        NetContextSocketConnector refused = Context("a");
        NetContextSocketConnector refusedReconnect = Context("a");

        // Both a plain bind and a reconnect bind are refused while the old context has not
        // completed authing.
        Assert.False(manager.Bind(refused, refused.SocketInfo, true, false, out bound));
        Assert.False(manager.Bind(refusedReconnect, refusedReconnect.SocketInfo, true, true, out bound));

        Assert.Null(bound);
        Assert.Equal(NetContextStatus.WaitRemove, refused.NetContextStatus);
        // Refused contexts join the wait-remove list in call order, and nothing is queued for
        // their peers.
        Assert.Equal(new NetContext[] { refused, refusedReconnect }, manager.WaitRemoveNetContextList);
        Assert.Empty(refused.WaitSendMessage);
        // The old context keeps its place, where the usual checks can still remove it.
        Assert.Same(old, manager.GetNetContext("a"));
    }

    [Fact]
    public void BindReplacesAnAuthedOldContext()
    {
        NetContextManager manager = new NetContextManager();
        NetContext bound;
        NetContext old = Context("a");
        SocketInfo oldSocketInfo = old.SocketInfo;
        manager.AddNetContext(old);
        // Completing auth on the old context is what lets a plain bind replace it.
        old.SetInAuthingCompleted();
        NetContextSocketConnector replacing = Context("a");

        Assert.True(manager.Bind(replacing, replacing.SocketInfo, true, false, out bound));

        Assert.Same(replacing, bound);
        Assert.Same(replacing, manager.GetNetContext("a"));
        Assert.Equal(NetContextStatus.WaitRemove, old.NetContextStatus);
        // The replaced context is detached from its socket info and waits for removal.
        Assert.Null(oldSocketInfo.NetContext);
        Assert.Equal(new[] { old }, manager.WaitRemoveNetContextList);
    }

    [Fact]
    public void BindOnReconnectKeepsTheOldContextOnTheNewSocket()
    {
        NetContextManager manager = new NetContextManager();
        NetContext bound;
        NetContext old = Context("a");
        manager.AddNetContext(old);
        old.SetInAuthingCompleted();
        NetContextSocketConnector fresh = Context("a");
        SocketInfo newSocketInfo = fresh.SocketInfo;

        // On reconnect the new context is dropped, and the old one is rebound to the new socket
        // info and stays registered.
        Assert.True(manager.Bind(fresh, newSocketInfo, true, true, out bound));

        Assert.Same(old, bound);
        Assert.Same(old, manager.GetNetContext("a"));
        Assert.Same(newSocketInfo, old.SocketInfo);
        Assert.Same(old, newSocketInfo.NetContext);
        Assert.Equal(NetContextStatus.WaitRemove, fresh.NetContextStatus);
        Assert.Equal(new NetContext[] { fresh }, manager.WaitRemoveNetContextList);
        Assert.Equal(MessageType.VALIDATE_LAST_SEND_SERIAL_NUMBER, old.WaitSendMessage.Last().MessageId);

        NetContextSocketConnector stray = Context("b");
        // A reconnect needs an existing context under the same mark; "b" has none.
        Assert.False(manager.Bind(stray, stray.SocketInfo, true, true, out bound));
    }

    [Fact]
    public void ContextsLeaveOnlyAfterTheirTimeLimits()
    {
        NetContextManager manager = new NetContextManager();
        NetContextSocketConnector context = new NetContextSocketConnector();
        context.SetClientMark("a");
        manager.AddNetContext(context);
        DateTime now = TimeUtil.NowDateTime();

        // Called first, as Loopback's Step does, before the time checks.
        manager.CheckSocketInfoDisconnect();
        Assert.Empty(manager.CheckNeedRemoveNetContext(now.AddSeconds(1)));
        // A check one second on returns nothing; one past the disconnect limit returns the context
        // and drops it from lookup.
        Assert.Equal(new NetContext[] { context }, manager.CheckNeedRemoveNetContext(now.AddSeconds(SocketConstant.NetContextSocketInfoDisconnectTimeOutLimit + 1)));
        Assert.Null(manager.GetNetContext("a"));

        manager.CheckRemoveNetContext(TimeUtil.NowDateTime());
        Assert.Single(manager.WaitRemoveNetContextList);
        // Removal is a second timed stage: at the current time the context stays in the
        // wait-remove list, and past NetContextRemoveTimeOutLimit it leaves.
        manager.CheckRemoveNetContext(TimeUtil.NowDateTime().AddSeconds(SocketConstant.NetContextRemoveTimeOutLimit + 1));
        Assert.Empty(manager.WaitRemoveNetContextList);
    }
}
