namespace HyperVCleanup.Core;

/// <summary>Free-space need per drive: copies on the same drive need the space temporarily, files arriving from another
/// drive and backup copies need it permanently.</summary>
public sealed record VolumeNeed(string Volume, long RequiredBytes, long? FreeBytes, string Reason)
{
    /// <summary>Reserve of one gigabyte per root path.</summary>
    public const long Headroom = 1024L * 1024 * 1024;

    /// <summary>
    /// Separates a real pass from an unknown free space, which IsEnough also reports as enough.
    /// With the headroom, a need of 10 GB passes only with at least 11 GB free.
    /// </summary>
    public bool IsKnown => FreeBytes != null;

    /// <summary>Unknown free space counts as enough.</summary>
    public bool IsEnough => FreeBytes == null || FreeBytes.Value >= RequiredBytes + Headroom;
}

/// <summary>
/// Estimates only. Nothing here moves files.
/// </summary>
public static class SpaceCheck
{
    /// <summary>
    /// Only findings with CanApply contribute. Orphans contribute only in backup mode.
    /// </summary>
    public static List<VolumeNeed> Compute(IFileSystem fs, IEnumerable<VmFinding> vms,
        IEnumerable<OrphanItem> orphans, CleanupMode mode, string backupFolder)
    {
        // Need per drive: what lands there from another drive = permanent,
        // copies within the same drive = temporary (largest VM counts, the copy is removed afterwards).
        var permanent = new Dictionary<string, long>(WinPath.Comparer);
        var temporary = new Dictionary<string, long>(WinPath.Comparer);
        var reasons = new Dictionary<string, HashSet<string>>(WinPath.Comparer);
        void Note(string vol, string text)
        {
            if (!reasons.TryGetValue(vol, out var set)) reasons[vol] = set = new HashSet<string>();
            set.Add(text);
        }

        foreach (var f in vms.Where(v => v.CanApply))
        {
            // Sums this VM's same-drive copies per drive. For example, two disks of 20 and 15 GB
            // on D: give 35 GB for this VM.
            var tempPerDrive = new Dictionary<string, long>(WinPath.Comparer);
            // A disk that stays in place needs no extra space.
            foreach (var op in f.DiskOperations.Where(o => !PowerShellHyperVProvider.IsInPlace(f, o)))
            {
                var fromVol = WinPath.GetRoot(op.SourcePath);
                var toVol = WinPath.GetRoot(op.DestinationPath);
                if (toVol.Length == 0) continue; // unresolved destination
                // An unreadable source counts as 0 bytes instead of stopping the whole check.
                long size = Size(fs, op.SourcePath);
                if (WinPath.PathEquals(fromVol, toVol))
                {
                    tempPerDrive[toVol] = tempPerDrive.GetValueOrDefault(toVol) + size;
                    Note(toVol, "temporary copy during storage migration");
                }
                else
                {
                    permanent[toVol] = permanent.GetValueOrDefault(toVol) + size;
                    Note(toVol, "disks copied from another drive");
                }
            }
            // Across VMs, only the largest same-drive need counts. 35 GB and 50 GB on D: give 50
            // GB, not 85, while permanent needs keep adding up.
            foreach (var (vol, need) in tempPerDrive)
                temporary[vol] = Math.Max(temporary.GetValueOrDefault(vol), need);
        }

        // Backup copies of orphans from other drives land permanently on the backup drive.
        if (mode == CleanupMode.MoveToBackup)
        {
            var backupVol = WinPath.GetRoot(backupFolder);
            // A backup folder without a drive or share root records no backup need.
            if (backupVol.Length > 0)
                foreach (var o in orphans)
                    if (!WinPath.PathEquals(WinPath.GetRoot(o.Path), backupVol))
                    {
                        permanent[backupVol] = permanent.GetValueOrDefault(backupVol) + o.SizeBytes;
                        Note(backupVol, "backup of unrelated items from another drive");
                    }
        }

        // Every volume in either dictionary was also passed to Note, so reasons[v] always exists.
        // The total is permanent plus temporary; headroom is added later in IsEnough.
        return permanent.Keys.Union(temporary.Keys, WinPath.Comparer).OrderBy(v => v, WinPath.Comparer)
            .Select(v => new VolumeNeed(v,
                permanent.GetValueOrDefault(v) + temporary.GetValueOrDefault(v),
                fs.GetFreeBytes(v), string.Join(", ", reasons[v])))
            .ToList();
    }

    private static long Size(IFileSystem fs, string path)
    {
        try { return fs.GetFileMeta(path).Size; }
        catch { return 0; }
    }
}
