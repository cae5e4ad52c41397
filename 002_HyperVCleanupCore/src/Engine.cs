namespace HyperVCleanup.Core;

public enum LogLevel { Info, Success, Warning, Error }

public sealed record LogEntry(DateTime Time, LogLevel Level, string Message);

public sealed class ApplyRequest
{
    public required AnalysisResult Analysis { get; init; }
    public List<VmFinding> Vms { get; init; } = new();
    public List<OrphanItem> Orphans { get; init; } = new();
    public CleanupMode Mode { get; init; }
    public string BackupFolder { get; init; } = "";
    public bool RemoveEmptyReplicaFolders { get; init; } = true;
    public bool DryRun { get; init; }
    /// <summary>
    /// Taken when the request is created, in local time, not when it is applied.
    /// </summary>
    public DateTime Now { get; init; } = DateTime.Now;
}

public sealed class ApplySummary
{
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public string? BackupDayFolder { get; set; }
}
