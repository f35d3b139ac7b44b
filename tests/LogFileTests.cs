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
    }
}
