/*
 * Applies an analysis: it moves the storage of each chosen VM through the Hyper-V provider, then
 * deletes or backs up each chosen leftover, then removes empty replication folders, in that order.
 * Every action runs through one step wrapper that adds to the success or failure count of a shared
 * summary and reports a log entry. A dry run walks the same path but only logs each step.
 */
namespace HyperVCleanup.Core;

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

/// <summary>
/// Applies the selected VM moves and leftover clean-ups. Each VM, leftover and empty folder is one
/// item; a failed item is logged and the run goes on.
/// </summary>
public sealed class Executor
{
    private readonly IFileSystem _fs;
    private readonly IHyperVProvider _hv;

    public Executor(IFileSystem fs, IHyperVProvider hv)
    {
        _fs = fs;
        _hv = hv;
    }

    public async Task<ApplySummary> ApplyAsync(ApplyRequest req, IProgress<LogEntry> progress)
    {
        var summary = new ApplySummary();
        // Entries are stamped when reported, not with the request's Now.
        void Log(LogLevel level, string message) => progress.Report(new LogEntry(DateTime.Now, level, message));

        // In a dry run the step is only logged; nothing is called.
        async Task Step(string text, Func<Task> action)
        {
            try
            {
                if (req.DryRun)
                {
                    Log(LogLevel.Info, "Would " + text);
                }
                else
                {
                    await action();
                    Log(LogLevel.Success, "Done: " + text);
                }
                // Dry-run steps count as succeeded, so a dry run's totals match what a real run
                // would attempt.
                summary.Succeeded++;
            }
            catch (Exception ex)
            {
                summary.Failed++;
                Log(LogLevel.Error, $"Failed to {text}: {ex.Message}");
            }
        }

        // File system steps are synchronous.
        Task FileStep(string text, Action action) => Step(text, () =>
        {
            action();
            return Task.CompletedTask;
        });

        foreach (var finding in req.Vms)
        {
            // Skipped VMs go through no step, so they count neither as succeeded nor as failed.
            if (!finding.CanApply)
            {
                Log(LogLevel.Warning, $"VM {finding.Vm.Name} skipped: it has no action that can be applied.");
                continue;
            }
            // The step text only lists source and target paths for the log. The provider gets the
            // whole finding.
            var steps = finding.DiskOperations.Select(o => $"{o.SourcePath} -> {o.DestinationPath}").ToList();
            if (finding.NewVirtualMachinePath != null) steps.Add("VM files -> " + finding.NewVirtualMachinePath);
            await Step($"move the storage of VM {finding.Vm.Name} ({string.Join("; ", steps)})", () => _hv.MoveStorageAsync(finding));
        }

        var backup = req.Mode == CleanupMode.MoveToBackup;
        // The day folder is named from the request's date, so runs on the same day share one
        // backup folder. It stays null in delete mode or with no leftovers.
        if (backup && req.Orphans.Count > 0)
            summary.BackupDayFolder = WinPath.Combine(req.BackupFolder, req.Now.ToString("yyyy-MM-dd"));

        foreach (var orphan in req.Orphans)
        {
            var folder = orphan.Kind == OrphanKind.ReplicaFolder;
            if (!backup)
            {
                await FileStep("delete " + orphan.Path, () =>
                {
                    if (folder) _fs.DeleteDirectory(orphan.Path, true);
                    else _fs.DeleteFile(orphan.Path);
                });
                continue;
            }

            await FileStep($"move {orphan.Path} to {summary.BackupDayFolder}", () =>
            {
                // A replication folder moves file by file from the list recorded at analysis time,
                // and only then is the folder deleted. A single file moves itself.
                foreach (var file in folder ? orphan.Files : new List<string> { orphan.Path })
                {
                    var target = WinPath.Combine(summary.BackupDayFolder!, WinPath.ToRelocatable(file));
                    // The target folder is created first so the move has somewhere to land.
                    _fs.CreateDirectory(WinPath.GetDirectoryName(target));
                    _fs.MoveFile(file, target);
                }
                if (folder) _fs.DeleteDirectory(orphan.Path, true);
            });
        }

        if (req.RemoveEmptyReplicaFolders)
        {
            // The list comes from the analysis, not from the selected leftovers, so every empty
            // folder found is removed.
            foreach (var dir in req.Analysis.EmptyReplicaFolders)
                await FileStep("remove the empty replication folder " + dir, () => _fs.DeleteDirectory(dir, true));
        }

        return summary;
    }
}
