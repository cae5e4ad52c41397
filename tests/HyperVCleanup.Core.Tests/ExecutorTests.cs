using HyperVCleanup.Core;

namespace HyperVCleanup.Core.Tests;

public class ExecutorTests
{
    private static ApplyRequest Request(AnalysisResult analysis, CleanupMode mode, bool dryRun = false) => new()
    {
        Analysis = analysis,
        Vms = analysis.Vms.ToList(),
        Orphans = analysis.Orphans.ToList(),
        Mode = mode,
        BackupFolder = @"D:\Backup",
        DryRun = dryRun,
        Now = new DateTime(2026, 12, 15, 10, 0, 0)
    };

    private static async Task<(ApplySummary Summary, List<LogEntry> Log)> Apply(MemoryFileSystem fs, RecordingProvider hv, ApplyRequest req)
    {
        var log = new List<LogEntry>();
        var summary = await new Executor(fs, hv).ApplyAsync(req, new SyncProgress(log.Add));
        return (summary, log);
    }

    [Fact]
    public async Task Backup_MovesLeftoversUnderDayFolderAndMigratesVms()
    {
        var (fs, inventory) = Scenario.Create();
        var hv = new RecordingProvider();

        var (summary, _) = await Apply(fs, hv, Request(Scenario.Analyze(fs, inventory), CleanupMode.MoveToBackup));

        Assert.Equal(@"D:\Backup\2026-12-15", summary.BackupDayFolder);
        Assert.Equal((6, 0), (summary.Succeeded, summary.Failed));
        Assert.Equal("WEB01", Assert.Single(hv.Moved).Vm.Name);
        Assert.True(fs.FileExists(@"D:\Backup\2026-12-15\D\Hyper-V\Virtual Hard Disks\old.vhdx"));
        Assert.True(fs.FileExists(@"D:\Backup\2026-12-15\F\Disks\spare.vhdx"));
        Assert.True(fs.FileExists(@"D:\Backup\2026-12-15\E" + Scenario.LeftoverFolder[2..] + @"\sub\old.avhdx"));
        Assert.False(fs.DirectoryExists(Scenario.LeftoverFolder));
        Assert.False(fs.FileExists(Scenario.LeftoverConfig));
        Assert.False(fs.DirectoryExists(Scenario.EmptyFolder));
    }

    [Fact]
    public async Task Delete_LogsFailedItemsAndGoesOn()
    {
        var (fs, inventory) = Scenario.Create();
        var hv = new RecordingProvider { Failing = { "WEB01" } };
        fs.Locked.Add(Scenario.LeftoverDisk);

        var (summary, log) = await Apply(fs, hv, Request(Scenario.Analyze(fs, inventory), CleanupMode.Delete));

        Assert.Equal((4, 2), (summary.Succeeded, summary.Failed));
        Assert.Null(summary.BackupDayFolder);
        Assert.Contains(log, e => e.Level == LogLevel.Warning && e.Message.Contains("APP01"));
        Assert.Contains(log, e => e.Level == LogLevel.Error && e.Message.Contains("Move-VMStorage failed"));
        Assert.Contains(log, e => e.Level == LogLevel.Error && e.Message.Contains(Scenario.LeftoverDisk));
        Assert.True(fs.FileExists(Scenario.LeftoverDisk));
        Assert.False(fs.FileExists(Scenario.ExtraDisk));
        Assert.False(fs.DirectoryExists(Scenario.LeftoverFolder));
        Assert.False(fs.DirectoryExists(Scenario.EmptyFolder));
    }

    [Fact]
    public async Task DryRun_ChangesNothing()
    {
        var (fs, inventory) = Scenario.Create();
        var hv = new RecordingProvider();
        var files = fs.Files.Count;

        var (summary, log) = await Apply(fs, hv, Request(Scenario.Analyze(fs, inventory), CleanupMode.MoveToBackup, dryRun: true));

        Assert.Equal((6, 0), (summary.Succeeded, summary.Failed));
        Assert.Empty(hv.Moved);
        Assert.Equal(files, fs.Files.Count);
        Assert.True(fs.DirectoryExists(Scenario.EmptyFolder));
        Assert.All(log.Where(e => e.Level != LogLevel.Warning), e => Assert.StartsWith("Would ", e.Message));
    }

    private sealed class SyncProgress(Action<LogEntry> report) : IProgress<LogEntry>
    {
        public void Report(LogEntry value) => report(value);
    }
}
