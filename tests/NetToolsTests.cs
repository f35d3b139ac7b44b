/*
 * Tests NetTools framing. encodeNetMessage2StreamSendPackage packs a list of messages into one
 * stream packet. writeTempReceiveBuff rebuilds messages from arbitrary read chunks and keeps
 * unfinished bytes in a pending MemoryStream that the caller holds and passes by ref between
 * reads. The tests split a packet across reads, join two packets in one read, and mix in four-byte
 * empty heartbeat packets. They also round-trip the unframed record form made by
 * serializeNetMessagesToBytes, including every truncated length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClientServerCommon;
using NetMessageCommon;
using Xunit;

public class NetToolsTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own register, filled
    /// by the constructor.
    /// </summary>
    private MessageRegister m_register = new MessageRegister();

    public NetToolsTests()
    {
        m_register.register<TestRouter>(MessageType.TEST_ROUTER);
    }

    /// <summary>
    /// Two messages of different types with serials 5 and 0. Comparisons therefore cover both
    /// payload decoding and serials surviving the trip.
    /// </summary>
    private List<NetMessage> TwoMessages()
    {
        return new List<NetMessage>()
        {
            new NetMessage(MessageType.TEST_ROUTER, new TestRouter() { userName = "u", userId = 7, testContent = "hello" }, 5),
            new NetMessage(MessageType.NET_HEART_BEAT, new NetHeartBeat() { timeStamp = "t1" }, 0),
        };
    }

    private byte[] Encode(List<NetMessage> messages)
    {
        return NetTools.encodeNetMessage2StreamSendPackage(messages, m_register.ProbuffRegister).ToArray();
    }

    /// <summary>
    /// Matches ids, serials and guids in order, plus the first message's generation time and the
    /// decoded payload fields. Any mismatch means a record was lost, reordered or decoded wrongly.
    /// </summary>
    private static void AssertSame(List<NetMessage> sent, List<NetMessage> received)
    {
        Assert.Equal(sent.Select(m => m.MessageId), received.Select(m => m.MessageId));
        Assert.Equal(sent.Select(m => m.SerialNumber), received.Select(m => m.SerialNumber));
        Assert.Equal(sent.Select(m => m.Guid), received.Select(m => m.Guid));
        Assert.Equal(sent[0].GenerateTime, received[0].GenerateTime);
        Assert.Equal("hello", ((TestRouter)received[0].ProbuffObject).testContent);
        Assert.Equal(7, ((TestRouter)received[0].ProbuffObject).userId);
        Assert.Equal("t1", ((NetHeartBeat)received[1].ProbuffObject).timeStamp);
    }

    [Fact]
    public void PacketSplitOverTwoUnevenReadsIsReassembled()
    {
        List<NetMessage> sent = TwoMessages();
        byte[] bytes = Encode(sent);
        MemoryStream pending = null;

        // Seven bytes are not a whole packet, so nothing comes back and the bytes wait in pending,
        // which the call creates from null.
        byte[] first = bytes.Take(7).ToArray();
        Assert.Empty(NetTools.writeTempReceiveBuff(first, first.Length, ref pending, "test", m_register.ProbuffRegister));
        Assert.NotNull(pending);

        byte[] rest = bytes.Skip(7).ToArray();
        List<NetMessage> received = NetTools.writeTempReceiveBuff(rest, rest.Length, ref pending, "test", m_register.ProbuffRegister);
        AssertSame(sent, received);
        // Once the tail completes the packet with nothing left over, pending goes back to null.
        Assert.Null(pending);
    }

    [Fact]
    public void TwoPacketsInOneReadGiveBoth()
    {
        List<NetMessage> firstPacket = TwoMessages();
        List<NetMessage> secondPacket = TwoMessages();
        // Two whole packets in one buffer must come out as four messages in send order.
        byte[] bytes = Encode(firstPacket).Concat(Encode(secondPacket)).ToArray();
        MemoryStream pending = null;

        List<NetMessage> received = NetTools.writeTempReceiveBuff(bytes, bytes.Length, ref pending, "test", m_register.ProbuffRegister);

        Assert.Equal(4, received.Count);
        AssertSame(firstPacket, received.Take(2).ToList());
        AssertSame(secondPacket, received.Skip(2).ToList());
    }

    [Fact]
    public void ZeroLengthHeartbeatPacketsLeaveTheFollowingPacketsInTheRead()
    {
        List<NetMessage> firstPacket = TwoMessages();
        List<NetMessage> secondPacket = TwoMessages();
        // Four zero bytes stand for an empty heartbeat packet. Each one must be skipped while the
        // packets around it still decode.
        byte[] heartbeat = new byte[4];
        byte[] bytes = heartbeat.Concat(Encode(firstPacket)).Concat(heartbeat).Concat(Encode(secondPacket)).Concat(heartbeat).ToArray();
        MemoryStream pending = null;

        List<NetMessage> received = NetTools.writeTempReceiveBuff(bytes, bytes.Length, ref pending, "test", m_register.ProbuffRegister);

        Assert.Equal(4, received.Count);
        AssertSame(secondPacket, received.Skip(2).ToList());
        Assert.Null(pending);
    }

    [Fact]
    public void SerializedMessagesDeserializeToTheSameMessages()
    {
        List<NetMessage> sent = TwoMessages();

        byte[] bytes = NetTools.serializeNetMessagesToBytes(sent, m_register.ProbuffRegister);
        List<NetMessage> received = NetTools.deserializeNetMessagesFromBytes(bytes, m_register.ProbuffRegister);

        AssertSame(sent, received);

        // Cut at every length, only the records that are whole come back.
        int firstLength = NetTools.serializeNetMessagesToBytes(sent.Take(1).ToList(), m_register.ProbuffRegister).Length;
        // Every cut stops short of the full buffer, so the second record is never whole. For
        // example, if the first record is 40 bytes, cuts 0 to 39 return nothing and cuts from 40
        // on return serial 5 only.
        for (int cut = 0; cut < bytes.Length; cut++)
        {
            List<NetMessage> partial = NetTools.deserializeNetMessagesFromBytes(bytes.Take(cut).ToArray(), m_register.ProbuffRegister);
            Assert.Equal(sent.Take(cut < firstLength ? 0 : 1).Select(m => m.SerialNumber), partial.Select(m => m.SerialNumber));
        }
    }
}
