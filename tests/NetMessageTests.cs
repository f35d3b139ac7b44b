/*
 * Checks two NetMessage rules: routing source and target each accept one assignment, and a message
 * built from raw bytes decodes its payload on first read through the given protobuf register and
 * then keeps the decoded object.
 */
using System;
using ClientServerCommon;
using NetMessageCommon;
using Xunit;

public class NetMessageTests
{
    [Fact]
    public void SourceAndTargetCanBeSetOnlyOnce()
    {
        NetMessage msg = new NetMessage(MessageType.TEST_ROUTER, new TestRouter());
        msg.SetSource(NetChannel.Client, 1);
        msg.SetTarget(NetChannel.GameServer, 2);

        // xUnit's Assert.Throws requires exactly System.Exception. Both late calls must fail and
        // leave marks 1 and 2 as first set.
        Assert.Throws<Exception>(() => msg.SetSource(NetChannel.Client, 3));
        Assert.Throws<Exception>(() => msg.SetTarget(NetChannel.GameServer, 4));
        Assert.Equal(1, msg.SourceNetContextMark);
        Assert.Equal(2, msg.TargetNetContextMark);
    }

    [Fact]
    public void ProbuffObjectDecodesOnceFromTheBytes()
    {
        MessageRegister register = Loopback.NewRegister();
        byte[] bytes = new ProbuffSerializer<TestRouter>().serialize(new TestRouter() { userName = "u", userId = 3, testContent = "c" });
        NetMessage msg = new NetMessage(MessageType.TEST_ROUTER, bytes, register.ProbuffRegister);

        TestRouter decoded = (TestRouter)msg.ProbuffObject;

        Assert.Equal(3, decoded.userId);
        // Assert.Same shows the second read returns the cached object instead of decoding again.
        // Without a register, the payload stays null.
        Assert.Same(decoded, msg.ProbuffObject);
        Assert.Null(new NetMessage(MessageType.TEST_ROUTER, bytes, null).ProbuffObject);
    }
}
