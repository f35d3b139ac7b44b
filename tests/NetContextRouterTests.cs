/*
 * Tests NetContextRouter through a subclass acting as a proxy's router, with local channel
 * ProxyServer and mark 5. Post asks the router for a target mark unless a fixed post router list
 * supplies it, while PostDirectly takes the mark as given. Transmit forwards a message that
 * already carries a source and a target. The next hop comes from OnGetNextTransferInfo, whose
 * result CanTransfer switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientServerCommon;
using NetMessageCommon;
using ServerCommon;
using Xunit;

public class NetContextRouterTests
{
    /// <summary>
    /// A proxy's router: game servers are reached at 100 + param, every other channel is unknown.
    /// </summary>
    private class ProxyRouter : NetContextRouter
    {
        /// <summary>
        /// Decides what OnGetNextTransferInfo returns; the hop it fills in still comes from the
        /// base method.
        /// </summary>
        public bool CanTransfer = true;
        public List<string> Transmitted = new List<string>();

        /// <summary>
        /// Sets local channel ProxyServer and mark 5, which OnDeliverForPost stamps as the source.
        /// </summary>
        public ProxyRouter() : base(NetChannel.ProxyServer, 5) { }

        protected override long OnGetTargetNetContextMark(NetChannel self, NetChannel target, long userId)
        {
            // For example, target GameServer with 7 gives mark 107; any other channel gives
            // IntInvalid.
            return target == NetChannel.GameServer ? 100 + userId : ConstantUtil.IntInvalid;
        }

        protected override bool OnGetNextTransferInfo(NetChannel targetNetChannel, long targetNetContextMark, out NetChannel nextTransferNetChannel, out long nextTransferNetContextMark)
        {
            base.OnGetNextTransferInfo(targetNetChannel, targetNetContextMark, out nextTransferNetChannel, out nextTransferNetContextMark);
            return CanTransfer;
        }

        protected override NetMessage OnDeliverForPost(NetChannel targetNetChannel, long targetNetContextMark, object msg, NetChannel nextTransferNetChannel, long nextTransferNetContextMark)
        {
            NetMessage netMessage = new NetMessage(MessageType.TEST_ROUTER, msg);
            netMessage.SetSource(LocalRouterNetChannel, LocalRouterNetContextMark);
            netMessage.SetTarget(targetNetChannel, targetNetContextMark);
            return netMessage;
        }

        protected override void OnDeliverForTransmit(NetMessage netMessage, NetChannel nextTransferNetChannel, long nextTransferNetContextMark)
        {
            // Records each next hop as "Channel:mark", the enum name joined to the number.
            Transmitted.Add(nextTransferNetChannel + ":" + nextTransferNetContextMark);
        }
    }

    private static TestRouter Msg() { return new TestRouter() { userName = "u", testContent = "c" }; }

    [Fact]
    public void PostTakesTheMarkFromTheRouter()
    {
        NetMessage posted = new ProxyRouter().Post(NetChannel.GameServer, 7, Msg());

        Assert.Equal(NetChannel.GameServer, posted.TargetNetChannel);
        Assert.Equal(107, posted.TargetNetContextMark);
        Assert.Equal(5, posted.SourceNetContextMark);
    }

    [Fact]
    public void AFixedPostRouterListWinsAndAChannelMissingFromItThrows()
    {
        ProxyRouter router = new ProxyRouter();
        RouterList list = new RouterList();
        // The fixed list sends GameServer to 55 instead of the computed 107; Client has no entry
        // in it.
        list.units.Add(new RouterUnit() { netChannel = NetChannel.GameServer, netContextMark = 55 });
        router.SetSelfFixedPostRouterList(list);

        Assert.Equal(55, router.Post(NetChannel.GameServer, 7, Msg()).TargetNetContextMark);
        Assert.Throws<Exception>(() => router.Post(NetChannel.Client, 7, Msg()));
    }

    [Fact]
    public void AnInvalidMarkThrowsAndARefusedTransferPostsNothing()
    {
        ProxyRouter router = new ProxyRouter();
        // Client maps to IntInvalid, so Post throws; PostDirectly with IntInvalid throws too.
        Assert.Throws<Exception>(() => router.Post(NetChannel.Client, 7, Msg()));
        Assert.Throws<Exception>(() => router.PostDirectly(NetChannel.GameServer, ConstantUtil.IntInvalid, Msg()));

        router.CanTransfer = false;
        // A refused transfer makes PostDirectly return null rather than throw.
        Assert.Null(router.PostDirectly(NetChannel.GameServer, 107, Msg()));
    }

    [Fact]
    public void TransmitNeedsBothSourceAndTarget()
    {
        ProxyRouter router = new ProxyRouter();
        NetMessage noSource = new NetMessage(MessageType.TEST_ROUTER, Msg());
        noSource.SetTarget(NetChannel.GameServer, 107);
        Assert.Throws<Exception>(() => router.Transmit(noSource));

        NetMessage routed = new NetMessage(MessageType.TEST_ROUTER, Msg());
        routed.SetSource(NetChannel.Client, 9);
        routed.SetTarget(NetChannel.GameServer, 107);
        router.Transmit(routed);
        // The next hop recorded is the target itself.
        Assert.Equal(new[] { "GameServer:107" }, router.Transmitted);

        router.CanTransfer = false;
        // The same refusal that makes PostDirectly return null makes Transmit throw.
        Assert.Throws<Exception>(() => router.Transmit(routed));
    }

    [Fact]
    public void BelongsLocalRouterForAnUntargetedOrOwnMessage()
    {
        ProxyRouter router = new ProxyRouter();
        NetMessage own = new NetMessage(MessageType.TEST_ROUTER, Msg());
        own.SetTarget(NetChannel.ProxyServer, 5);
        NetMessage other = new NetMessage(MessageType.TEST_ROUTER, Msg());
        other.SetTarget(NetChannel.ProxyServer, 6);

        // A message with no target counts as local; a target counts only when its channel and mark
        // both match ProxyServer and 5.
        Assert.True(router.BelongsLocalRouter(new NetMessage(MessageType.TEST_ROUTER, Msg())));
        Assert.True(router.BelongsLocalRouter(own));
        Assert.False(router.BelongsLocalRouter(other));
    }

    [Fact]
    public void GeneratedRouterListKeepsOnlyChannelsWithAValidMark()
    {
        // Built for ProxyServer with 3: the mapping yields 103 for GameServer and IntInvalid
        // elsewhere, so one unit remains.
        RouterList list = new ProxyRouter().GenerateRouterListForNetChannel(NetChannel.ProxyServer, 3);

        Assert.Equal(new[] { "GameServer:103" }, list.units.Select(u => u.netChannel + ":" + u.netContextMark));
    }
}
