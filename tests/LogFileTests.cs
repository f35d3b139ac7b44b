/*
 * Sets the log base path to a fresh temp folder, writes through a module logger, and reads back
 * the file named module_yyyyMMdd.log, expecting Debug lines dropped and Info and Warning lines
 * kept.
 */
using System;
using System.IO;
using Xunit;

public class LogFileTests
{
    [Fact]
    public void ModuleLogWritesItsFileUnderTheBasePathAndDropsLinesBelowTheLevel()
    {
        string basePath = Path.Combine(Path.GetTempPath(), "gamenet-log-" + Guid.NewGuid());
        LogUtilServer.Init(basePath);
        LogHelperServer logger = LogUtilServer.SetModule("LogFileTest");

        logger.Debug("below the level");
        logger.Info("kept line");
        logger.Warning("a warning");

        string text = File.ReadAllText(Path.Combine(basePath, "LogFileTest_" + TimeUtil.NowDateTime().ToString("yyyyMMdd") + ".log"));
        Assert.Contains("kept line", text);
        Assert.Contains("[WARNING]  a warning", text);
        Assert.DoesNotContain("below the level", text);

        LogFile file = logger.LogHelper.LogFile;
        // Today needs no reset and tomorrow does; after Reset the test expects tomorrow to need
        // none, and logging still reaches today's file.
        Assert.False(file.IsNeedReset(TimeUtil.NowDateTime()));
        Assert.True(file.IsNeedReset(TimeUtil.NowDateTime().AddDays(1)));
        file.Reset();
        Assert.False(file.IsNeedReset(TimeUtil.NowDateTime().AddDays(1)));
        logger.Info("after reset");
        Assert.Contains("after reset", File.ReadAllText(Path.Combine(basePath, "LogFileTest_" + TimeUtil.NowDateTime().ToString("yyyyMMdd") + ".log")));
    }
}
