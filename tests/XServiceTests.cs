/*
 * Tests the XService start and stop lifecycle with a subclass whose hooks count their calls,
 * checked against the shared XServiceManager singleton. Each test starts services, polls with
 * WaitFor for effects on the work threads, then stops them and checks the hook counts, the
 * registration and the thread lists.
 */
using System;
using System.Threading;
using ClientServerCommon;
using Xunit;

public class XServiceTests
{
    /// <summary>
    /// Starting sets OnStart's result and may throw, Runs counts OnRun calls and Stops counts
    /// OnStop calls.
    /// </summary>
    private class CountingService : XService
    {
        public Func<bool> Starting = () => true;
        public int Runs;
        public int Stops;
        public override bool OnStart() { return Starting(); }
        public override void OnStop() { Stops++; }
        /// <summary>
        /// Interlocked, because with eight work threads OnRun can run on several threads at once.
        /// </summary>
        public override void OnRun() { Interlocked.Increment(ref Runs); }
        public override void OnNewWorkThread(int threadId) { }
        public override XServiceType GetServiceType() { return XServiceType.SocketReceiver; }
    }

    /// <summary>
    /// Checks every 5 ms for up to about five seconds, and then checks once more, so a condition
    /// met right at the deadline still passes.
    /// </summary>
    private static bool WaitFor(Func<bool> done)
    {
        DateTime until = DateTime.Now.AddSeconds(5);
        while (!done() && DateTime.Now < until)
        {
            Thread.Sleep(5);
        }
        return done();
    }

    [Fact]
    public void StartRunsOnRunOnEveryWorkThreadUntilStop()
    {
        // Many rounds of eight threads that leave the service's thread list together on Stop.
        for (int round = 0; round < 100; round++)
        {
            CountingService service = new CountingService();
            service.InitWorkThreadCount(8);
            service.SetSleepTime(1);

            Assert.True(service.Start());
            Assert.True(service.IsRunning());
            Assert.Same(service, XServiceManager.Instance.GetService(service));
            Assert.True(WaitFor(() => service.Runs > 10));
            // The thread count may lag behind Start, so it is polled rather than asserted at once.
            Assert.True(WaitFor(() => service.GetThreadIds().Count == 8));

            service.Stop();
            XServiceManager.Instance.RemoveService(service);
            Assert.Equal(1, service.Stops);
            Assert.True(WaitFor(() => service.GetThreadIds().Count == 0));
            // Only the first round checks that Runs stays unchanged for 30 ms after the threads
            // have left.
            if (round == 0)
            {
                int runs = service.Runs;
                Thread.Sleep(30);
                Assert.Equal(runs, service.Runs);
            }
        }
    }

    [Fact]
    public void AFalseOrThrowingOnStartStartsNothing()
    {
        CountingService refusing = new CountingService() { Starting = () => false };
        CountingService throwing = new CountingService() { Starting = () => { throw new Exception("no"); } };

        foreach (CountingService service in new[] { refusing, throwing })
        {
            Assert.False(service.Start());
            Assert.False(service.IsRunning());
            Assert.Null(XServiceManager.Instance.GetService(service));
            Assert.Empty(service.GetThreadIds());
        }
        // Gives any thread that was wrongly started time to call OnRun before the check for zero
        // runs.
        Thread.Sleep(30);
        Assert.Equal(0, refusing.Runs + throwing.Runs);
    }

    [Fact]
    public void StopAllStopsEveryRegisteredService()
    {
        CountingService first = new CountingService();
        CountingService second = new CountingService();
        first.SetSleepTime(1);
        second.SetSleepTime(1);
        first.Start();
        second.Start();

        // IsRunning and Stops are asserted without waiting after StopAll, and only the thread exit
        // is polled.
        XServiceManager.Instance.StopAll();

        Assert.False(first.IsRunning());
        Assert.False(second.IsRunning());
        Assert.Equal(1, first.Stops);
        Assert.Equal(1, second.Stops);
        Assert.True(WaitFor(() => first.GetThreadIds().Count + second.GetThreadIds().Count == 0));
    }
}
