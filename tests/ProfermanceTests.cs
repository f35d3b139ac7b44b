/*
 * Tests ProfermanceManager and the shared ProfermanceStatisticsManger singleton. The manager adds
 * up elapsed time over repeated start and stop runs of one named probe. The singleton keeps a
 * count, min, max and average per name until reset.
 */
using System;
using System.Linq;
using System.Threading;
using CommonDll.CommonUtils.Profermance;
using Xunit;

public class ProfermanceTests
{
    [Fact]
    public void ProbeSumsItsRuns()
    {
        ProfermanceManager manager = new ProfermanceManager();
        manager.StartProbe("load");
        Thread.Sleep(20);
        manager.StopProbe("load");
        manager.StartProbe("load");
        Thread.Sleep(20);
        manager.StopProbe("load");

        Assert.True(manager.HasProbe("load"));
        // Two 20 ms runs total about 40. The lower bound of 38 sits just under that, and the upper
        // bound allows for slow machines.
        Assert.InRange(manager.TotalElapsed("load"), 38, 5000);
    }

    [Fact]
    public void StoppingAnUnknownProbeThrows()
    {
        ProfermanceManager manager = new ProfermanceManager();

        // A probe never started has nothing to stop, and the failed stop does not create it.
        Assert.Throws<Exception>(() => manager.StopProbe("never"));
        Assert.False(manager.HasProbe("never"));
    }

    [Fact]
    public void StatisticsKeepCountMinMaxAndAverageUntilReset()
    {
        // The singleton is shared with other tests, so a guid gives this test its own record.
        string name = "stat-" + Guid.NewGuid();
        ProfermanceStatisticsManger.Instance.AddRecord(name, 2);
        ProfermanceStatisticsManger.Instance.AddRecord(name, 9);
        ProfermanceStatisticsManger.Instance.AddRecord(name, 4);

        ProfermanceStatistics statistics = ProfermanceStatisticsManger.Instance.Get(name);
        Assert.Equal(3, statistics.TotalCount);
        Assert.Equal(2, statistics.MinTime);
        Assert.Equal(9, statistics.MaxTime);
        // The average is (2 + 9 + 4) / 3 = 5.
        Assert.Equal(5, statistics.AverageTime);

        ProfermanceStatisticsManger.Instance.Reset(name);
        // Reset clears the same statistics object in place, and the next record of 7 sets both min
        // and max.
        Assert.Equal(0, statistics.TotalCount);
        Assert.Equal(0, statistics.AverageTime);
        ProfermanceStatisticsManger.Instance.AddRecord(name, 7);
        Assert.Equal(7, statistics.MinTime);
        Assert.Equal(7, statistics.MaxTime);
    }
}
