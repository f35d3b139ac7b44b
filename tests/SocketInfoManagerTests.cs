/*
 * Tests SocketInfoManager selection and SocketInfo message statistics. Manager builds a manager of
 * empty SocketInfo entries and registers thread 1, and select for that thread then cycles through
 * them. A selected entry stays occupied until UnOccupied, and SetOccupiedIntervalTime keeps a
 * released one out of selection for a while. Statistics count messages per direction and type and
 * report a type over a per-second limit.
 */
using System.Collections.Generic;
using System.Linq;
using NetMessageCommon;
using ServerCommon;
using Xunit;

public class SocketInfoManagerTests
{
    private const int ThreadId = 1;

    private static SocketInfoManager Manager(int count)
    {
        TimeUtil.RefreshNowDateTimeFast();
        SocketInfoManager manager = new SocketInfoManager();
        for (int i = 0; i < count; i++)
        {
            manager.Add(new SocketInfo());
        }
        manager.RegisterThread(ThreadId);
        return manager;
    }

    /// <summary>
    /// Releases at once, so the next select can pick the same entry again.
    /// </summary>
    private static SocketInfo SelectAndRelease(SocketInfoManager manager)
    {
        SocketInfo socketInfo = manager.select(SocketInfoSelectorType.LogicProcesser, ThreadId);
        socketInfo.UnOccupied();
        return socketInfo;
    }

    [Fact]
    public void SelectGoesRoundTheConnectionsInTurn()
    {
        SocketInfoManager manager = Manager(3);

        List<SocketInfo> picks = Enumerable.Range(0, 6).Select(i => SelectAndRelease(manager)).ToList();

        Assert.Equal(3, picks.Take(3).Distinct().Count());
        // Six picks over three connections: the last three repeat the first three in the same
        // order.
        Assert.Equal(picks.Take(3), picks.Skip(3));
        // A thread that never registered gets null.
        Assert.Null(manager.select(SocketInfoSelectorType.LogicProcesser, ThreadId + 1));
    }

    [Fact]
    public void SelectSkipsOccupiedAndCoolingConnections()
    {
        SocketInfoManager manager = Manager(3);
        SocketInfo occupied = manager.select(SocketInfoSelectorType.LogicProcesser, ThreadId);
        SocketInfo cooling = SelectAndRelease(manager);
        cooling.SetOccupiedIntervalTime(60000);
        SocketInfo free = manager.ClientSocketList.Single(s => s != occupied && s != cooling);

        List<SocketInfo> picks = new List<SocketInfo>();
        for (int i = 0; i < 8; i++)
        {
            SocketInfo socketInfo = manager.select(SocketInfoSelectorType.LogicProcesser, ThreadId);
            if (socketInfo != null)
            {
                picks.Add(socketInfo);
                socketInfo.UnOccupied();
            }
        }

        // Select may return null when it meets the busy entries, so only a lower bound is checked.
        // Every pick must still be the free entry.
        Assert.True(picks.Count >= 4);
        Assert.All(picks, p => Assert.Same(free, p));
    }

    [Fact]
    public void StatisticsReportATypeOverItsPerSecondLimit()
    {
        SocketInfo socketInfo = new SocketInfo();
        for (int i = 0; i < 4; i++)
        {
            socketInfo.NetMessageStatisticsRecord(SocketInfoSelectorType.Receiver, MessageType.TEST_ROUTER);
        }
        socketInfo.NetMessageStatisticsRecord(SocketInfoSelectorType.Receiver, MessageType.NET_HEART_BEAT);
        MessageType over;

        // TEST_ROUTER was counted four times. Against a limit of 3 it is over and is the reported
        // type. Against a limit of 4 nothing is over, so hitting the limit exactly does not count
        // as exceeding it.
        Assert.True(socketInfo.NetMessageStatisticsHasOverReceiveFrequencyLimit(3, out over));
        Assert.Equal(MessageType.TEST_ROUTER, over);
        Assert.False(socketInfo.NetMessageStatisticsHasOverReceiveFrequencyLimit(4, out over));
        Assert.Equal(4, socketInfo.NetMessageStatisticsCountInSecond(SocketInfoSelectorType.Receiver, MessageType.TEST_ROUTER));
        // Sender counts are kept apart from Receiver counts.
        Assert.Equal(0, socketInfo.NetMessageStatisticsCountInSecond(SocketInfoSelectorType.Sender, MessageType.TEST_ROUTER));
    }
}
