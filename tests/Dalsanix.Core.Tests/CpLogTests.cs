/*
 * Checks CpLog's buffering and level filter. A line logged before any logger exists reaches the
 * file after Flush. The logger added with "IE" receives the info and error lines, including the
 * exception message, but not the warning.
 */
using Dalsanix.Core;

namespace Dalsanix.Core.Tests;

public class CpLogTests
{
    [Fact]
    public void LinesReachTheFileOfAnAddedLoggerAfterFlush()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cplog_" + Guid.NewGuid().ToString("N"));
        CpLog.Init();
        CpLog.Info("held before the logger");
        var logger = new FileLogger(dir, "test.log");
        CpLog.AddLogger(logger, "IE");
        CpLog.Flush();
        CpLog.Buffered = false;
        CpLog.Warn("not taken by this logger");
        CpLog.Err("failed", new InvalidOperationException("boom"));

        var text = File.ReadAllText(Path.Combine(dir, "test.log"));
        Assert.Contains("[I] held before the logger", text);
        Assert.Contains("[E] failed", text);
        Assert.Contains("boom", text);
        Assert.DoesNotContain("not taken", text);
    }
}
