/*
 * Compares a Hyper-V inventory with the file system and returns per-VM plans plus leftover files
 * and folders. Analyze normalizes the host's default and replica roots and collects the known disk
 * paths, including parent chains, and the VM ids. It then runs AnalyzeVm for each VM and scans the
 * disk in three passes: replica subfolders, loose GUID-named files in replica containers, and disk
 * files under the default, replica and extra folders. reportedPaths and orphanReplicaFolders carry
 * state from pass to pass, so each path is reported at most once. File-system errors are absorbed
 * by Safe and Meta, which return empty lists or zero size instead.
 */
using System.Text.RegularExpressions;

namespace HyperVCleanup.Core;

/// <summary>
/// Compares the Hyper-V inventory against what is on disk and produces the list
/// of changes: VMs whose files are in the replication folder, and leftover folders.
/// </summary>
public sealed class Analyzer
{
    public const string ReplicaFolderName = "Hyper-V Replica";

    private readonly IFileSystem _fs;
    private readonly AppSettings _settings;

    public Analyzer(IFileSystem fs, AppSettings settings)
    {
        _fs = fs;
        _settings = settings;
    }

    public AnalysisResult Analyze(Inventory inventory)
    {
        var result = new AnalysisResult { Inventory = inventory };
        var host = inventory.Host;

        // An empty normalized root means the default path is unset, and every later check tests
        // Length == 0 for that.
        var vhdRoot = WinPath.Normalize(host.VirtualHardDiskPath);
        var vmRoot = WinPath.Normalize(host.VirtualMachinePath);
        // Empty entries are dropped and duplicates merged, so each replica root's folder is
        // scanned once.
        var replicaRoots = host.ReplicaStoragePaths
            .Select(WinPath.Normalize)
            .Where(p => p.Length > 0)
            .Distinct(WinPath.Comparer)
            .ToList();

        if (vhdRoot.Length == 0)
            result.Warnings.Add("The Hyper-V default path for virtual hard disks is not set. Storage moves are disabled.");

        if (vmRoot.Length == 0)
            result.Warnings.Add("The Hyper-V default path for virtual machines is not set. Storage moves are disabled.");

        bool IsReplicaPath(string? path)
        {
            var p = WinPath.Normalize(path);
            if (p.Length == 0) return false;

            // A path segment named exactly like the replica folder marks a path as replica
            // whatever root it is under. The surrounding backslashes keep a name like "Hyper-V
            // Replica2" from matching.
            if (p.Contains($@"\{ReplicaFolderName}\", StringComparison.OrdinalIgnoreCase)
                || p.EndsWith($@"\{ReplicaFolderName}", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Paths under a default root are not replica even when a replica root contains them.
            // Without this, a replica root at or above the default path would mark every VM for
            // moving.
            if (WinPath.IsUnder(p, vhdRoot) || WinPath.IsUnder(p, vmRoot)) return false;
            return replicaRoots.Any(r => WinPath.IsUnder(p, r));
        }

        // Everything Hyper-V already knows about: VM disks and their parents.
        var knownFiles = new HashSet<string>(WinPath.Comparer);
        foreach (var vm in inventory.Vms)
        {
            foreach (var disk in vm.Disks)
            {
                // Parents are added so the disks of a differencing chain are not reported as
                // orphans. Empty disk paths are skipped.
                if (disk.Path.Length > 0) knownFiles.Add(WinPath.Normalize(disk.Path));
                foreach (var parent in disk.Parents) knownFiles.Add(WinPath.Normalize(parent));
            }
        }

        // Ids go through NormalizeGuid, so braces and letter case don't affect lookups. Ids that
        // don't parse are dropped.
        var vmIds = new HashSet<string>(
            inventory.Vms.Select(v => NormalizeGuid(v.Id)).Where(g => g is not null)!,
            StringComparer.OrdinalIgnoreCase);

        foreach (var vm in inventory.Vms.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase))
            result.Vms.Add(AnalyzeVm(vm, vhdRoot, vmRoot, IsReplicaPath));

        // ---- Leftover replication folders ----
        var orphanReplicaFolders = new List<string>();
        var reportedPaths = new HashSet<string>(WinPath.Comparer);

        // The expected layout is <root>\Hyper-V Replica\<container>\<folder>, and each
        // second-level folder is a candidate.
        foreach (var root in replicaRoots)
        {
            var baseDir = WinPath.Combine(root, ReplicaFolderName);
            if (!_fs.DirectoryExists(baseDir)) continue;

            foreach (var container in Safe(() => _fs.EnumerateDirectories(baseDir)))
            {
                foreach (var dir in Safe(() => _fs.EnumerateDirectories(container)))
                {
                    var d = WinPath.Normalize(dir);
                    // An unreadable folder is skipped, so it is never taken for an empty one.
                    List<string> files;
                    try { files = _fs.EnumerateFiles(d, true).Select(WinPath.Normalize).ToList(); }
                    catch { continue; }
                    // A folder with no files at any depth is listed as empty, not as an orphan.
                    if (files.Count == 0)
                    {
                        result.EmptyReplicaFolders.Add(d);
                        continue;
                    }
                    if (IsFolderInUse(d, files, inventory.Vms, knownFiles, vmIds)) continue;

                    // Files whose metadata can't be read add size 0 and DateTime.MinValue. Max is
                    // safe here because files is non-empty.
                    var metas = files.Select(Meta).ToList();
                    result.Orphans.Add(new OrphanItem
                    {
                        Kind = OrphanKind.ReplicaFolder,
                        Path = d,
                        Reason = "Replication folder that no VM uses",
                        Files = files,
                        SizeBytes = metas.Sum(m => m.Size),
                        LastWriteUtc = metas.Max(m => m.LastWriteUtc)
                    });
                    // Recorded so the disk-file pass below skips files inside this folder.
                    orphanReplicaFolders.Add(d);
                    reportedPaths.Add(d);
                }

                // Only loose files whose first 36 characters parse as a GUID are considered. One
                // whose GUID matches no VM, and whose path is not a known disk, is reported.
                foreach (var file in Safe(() => _fs.EnumerateFiles(container, false)))
                {
                    var f = WinPath.Normalize(file);
                    var guid = NormalizeGuid(LeadingGuid(WinPath.GetFileName(f)));
                    if (guid is null) continue;
                    if (vmIds.Contains(guid) || knownFiles.Contains(f)) continue;

                    var meta = Meta(f);
                    result.Orphans.Add(new OrphanItem
                    {
                        Kind = OrphanKind.ConfigurationFile,
                        Path = f,
                        Reason = "Configuration file of a VM that no longer exists",
                        SizeBytes = meta.Size,
                        LastWriteUtc = meta.LastWriteUtc
                    });
                    reportedPaths.Add(f);
                }
            }
        }

        // ---- Disk files that belong to no VM ----
        var folders = new List<(string Dir, bool DefaultLocation)>();
        // Replica folders are scanned again here, marked as a default location, so their orphan
        // disks are preselected. Extra folders are not preselected.
        if (vhdRoot.Length > 0) folders.Add((vhdRoot, true));
        if (vmRoot.Length > 0) folders.Add((vmRoot, true));
        foreach (var root in replicaRoots) folders.Add((WinPath.Combine(root, ReplicaFolderName), true));
        foreach (var extra in _settings.ExtraScanFolders.Select(WinPath.Normalize).Where(p => p.Length > 0))
            folders.Add((extra, false));

        foreach (var (root, defaultLocation) in folders)
        {
            if (!_fs.DirectoryExists(root)) continue;
            foreach (var file in Safe(() => _fs.EnumerateFiles(root, true)))
            {
                var f = WinPath.Normalize(file);
                if (!WinPath.IsDiskFile(f)) continue;
                // reportedPaths stops a file reached through overlapping roots, such as an extra
                // folder inside vhdRoot, from being listed twice.
                if (knownFiles.Contains(f) || reportedPaths.Contains(f)) continue;
                if (orphanReplicaFolders.Any(o => WinPath.IsUnder(f, o))) continue;

                var meta = Meta(f);
                result.Orphans.Add(new OrphanItem
                {
                    Kind = OrphanKind.DiskFile,
                    Path = f,
                    Reason = defaultLocation
                        ? "Not attached to any VM"
                        : "Not attached to any VM (outside the Hyper-V folders)",
                    SizeBytes = meta.Size,
                    LastWriteUtc = meta.LastWriteUtc,
                    SuggestSelected = defaultLocation
                });
                reportedPaths.Add(f);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds one VM's plan in a fixed order of checks. Replica copies return at once. Files in a
    /// replica path combined with checkpoints or unset defaults return a warning with no
    /// operations. Otherwise each disk gets a target path, and config, snapshot and paging moves
    /// are flagged.
    /// </summary>
    private VmFinding AnalyzeVm(VmInfo vm, string vhdRoot, string vmRoot, Func<string?, bool> isReplicaPath)
    {
        var finding = new VmFinding { Vm = vm };

        // Disks with an empty path or a non-disk extension are excluded. The difference in count
        // triggers the pass-through note.
        var disks = vm.Disks.Where(d => d.Path.Length > 0 && WinPath.IsDiskFile(d.Path)).ToList();

        finding.CurrentLocation = disks.Count > 0 ? WinPath.GetDirectoryName(disks[0].Path) : WinPath.Normalize(vm.ConfigurationLocation);
        finding.TotalDiskBytes = disks.Sum(d => Meta(d.Path).Size);
        if (vm.Disks.Count > disks.Count)
            finding.Notes.Add("Pass-through or non-file disks are left as they are.");

        if (vm.IsReplicaCopy)
        {
            finding.Status = VmStatus.ReplicaCopy;
            finding.Notes.Add("Replica copy, left untouched.");
            return finding;
        }

        // An extension starting with ".a", as in .avhdx, marks a checkpoint disk even when
        // CheckpointCount is 0.
        var hasCheckpoints = vm.CheckpointCount > 0 || disks.Any(d => d.Parents.Count > 0 || WinPath.GetExtension(d.Path).StartsWith(".a", StringComparison.OrdinalIgnoreCase));
        var defaultsKnown = vhdRoot.Length > 0 && vmRoot.Length > 0;

        var diskInPath = disks.Any(d => isReplicaPath(d.Path));
        var configInPath = isReplicaPath(vm.ConfigurationLocation);
        var snapshotInPath = isReplicaPath(vm.SnapshotFileLocation);
        var pagingInPath = isReplicaPath(vm.SmartPagingFilePath);
        var anyInPath = diskInPath || configInPath || snapshotInPath || pagingInPath;

        if (anyInPath && hasCheckpoints)
        {
            finding.Status = VmStatus.Warning;
            finding.Notes.Add("Files are still in the replication folder, but the VM has checkpoints. Delete or merge the checkpoints, then analyze again.");
            return finding;
        }

        if (anyInPath && !defaultsKnown)
        {
            finding.Status = VmStatus.Warning;
            finding.Notes.Add("Files are still in the replication folder, but the Hyper-V default paths are not set.");
            return finding;
        }

        // Renaming runs only when enabled and the VM has no checkpoints.
        var nameChanges = _settings.RenameDisks && !hasCheckpoints;

        // IDE disks come first, then controller number and location. The 1-based position in this
        // order is the disk number n. For example, IDE 0:0 becomes 1 and SCSI 0:0 becomes 2.
        var sorted = disks
            .OrderBy(d => d.ControllerType.Equals("IDE", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(d => d.ControllerNumber)
            .ThenBy(d => d.ControllerLocation)
            .ToList();

        var plannedTargets = new HashSet<string>(WinPath.Comparer);
        var index = 0;
        foreach (var disk in sorted)
        {
            index++;
            var current = WinPath.Normalize(disk.Path);
            var inPath = isReplicaPath(current);

            // Disks in a replica path move to vhdRoot. Others stay in their folder, and only their
            // name may change.
            var folder = inPath ? vhdRoot : WinPath.GetDirectoryName(current);
            var fileName = WinPath.GetFileName(current);

            if (nameChanges && !IsCorrectDiskName(vm.Name, index, current))
                fileName = BuildDiskName(vm.Name, index) + WinPath.GetExtension(current).ToLowerInvariant();

            var target = WinPath.Combine(folder, fileName);

            // A disk already at its target still reserves that target, so no later disk can claim
            // it.
            if (WinPath.PathEquals(current, target))
            {
                plannedTargets.Add(target);
                continue;
            }

            // A clash with another disk's planned target, or with an existing file, cancels the
            // whole VM. Operations and flags are cleared so no partial plan remains.
            if (!plannedTargets.Add(target) || _fs.FileExists(target))
            {
                finding.Status = VmStatus.Warning;
                finding.Notes.Add($"Target file already exists: {target}. Nothing will be changed for this VM.");
                finding.DiskOperations.Clear();
                finding.NeedsMove = finding.NeedsRename = false;
                finding.NewVirtualMachinePath = null;
                return finding;
            }

            finding.DiskOperations.Add(new DiskRename(current, target));
            if (inPath) finding.NeedsMove = true;
            // A move that keeps the file name sets only NeedsMove. The comparison ignores case.
            if (!WinPath.GetFileName(current).Equals(fileName, StringComparison.OrdinalIgnoreCase))
                finding.NeedsRename = true;
        }

        // This note appears only when renaming was suppressed by checkpoints and at least one name
        // is off-pattern.
        if (!nameChanges && _settings.RenameDisks && hasCheckpoints &&
            sorted.Select((d, i) => (d, i)).Any(x => !IsCorrectDiskName(vm.Name, x.i + 1, x.d.Path)))
        {
            finding.Notes.Add("Disk names don't follow the pattern, but the VM has checkpoints, so renaming is skipped.");
        }

        // The config, snapshot and paging locations all target vmRoot.
        if (configInPath)
        {
            finding.NewVirtualMachinePath = vmRoot;
            finding.NeedsMove = true;
        }

        if (snapshotInPath)
        {
            finding.MoveSnapshotPath = true;
            finding.NewVirtualMachinePath = vmRoot;
            finding.NeedsMove = true;
        }

        if (pagingInPath)
        {
            finding.MoveSmartPagingPath = true;
            finding.NewVirtualMachinePath = vmRoot;
            finding.NeedsMove = true;
        }

        // A running VM keeps its plan but is flagged as blocked, unless live storage migration is
        // allowed.
        if (finding.HasActions && !vm.IsOff && !_settings.AllowLiveStorageMigration)
        {
            finding.BlockedWhileRunning = true;
            finding.Notes.Add($"The VM is {(vm.State.Length > 0 ? vm.State.ToLowerInvariant() : "not off")}. Shut it down and analyze again so the disks are renamed in place without a copy, or allow live storage migration in Settings (makes a full copy of each disk).");
        }

        // ActionRecommended is set even when the VM is blocked. "No action needed" is added only
        // when there is no warning and no other note.
        if (finding.HasActions)
            finding.Status = VmStatus.ActionRecommended;
        else if (finding.Status != VmStatus.Warning && finding.Notes.Count == 0)
            finding.Notes.Add("No action needed.");

        return finding;
    }

    /// <summary>
    /// With the default pattern, vm "WEB01" and n 2, this gives "WEB01_disk2" before sanitizing.
    /// Placeholder matching ignores case.
    /// </summary>
    public string BuildDiskName(string vmName, int n)
    {
        var name = _settings.DiskNamePattern
            .Replace("{vmname}", vmName, StringComparison.OrdinalIgnoreCase)
            .Replace("{n}", n.ToString(), StringComparison.OrdinalIgnoreCase);
        return WinPath.SanitizeFileName(name);
    }

    /// <summary>
    /// Only the stem is compared, so the extension never affects the result.
    /// </summary>
    public bool IsCorrectDiskName(string vmName, int n, string path)
    {
        var stem = WinPath.GetFileNameWithoutExtension(path);
        var generated = BuildDiskName(vmName, n);
        if (stem.Equals(generated, StringComparison.OrdinalIgnoreCase)) return true;

        // Manually named disks that keep the pattern but use a drive letter.
        return _settings.AcceptLetterNames && UsesDriveLetterName(vmName, stem);
    }

    /// <summary>True when the name follows the pattern but with a drive letter instead of the disk number.</summary>
    private bool UsesDriveLetterName(string vmName, string stem)
    {
        // Replacing "{n}" with itself lowercases a placeholder written as "{N}", so the regex step
        // below finds it.
        var prefix = WinPath.SanitizeFileName(_settings.DiskNamePattern
            .Replace("{vmname}", vmName, StringComparison.OrdinalIgnoreCase)
            .Replace("{n}", "{n}", StringComparison.OrdinalIgnoreCase));

        // Regex.Escape escapes "{" but not "}", so the placeholder appears as "\{n}" and becomes
        // one letter C–Z. With the default pattern, "WEB01_diskD" matches.
        var regex = "^" + Regex.Escape(prefix).Replace(@"\{n}", "[C-Z]") + "$";
        return Regex.IsMatch(stem, regex, RegexOptions.IgnoreCase);
    }

    // ---------------------------------------------------------------- helpers

    private static bool IsFolderInUse(
        string dir,
        List<string> files,
        List<VmInfo> vms,
        HashSet<string> used,
        HashSet<string> vmIds)
    {
        // A folder named after an existing VM's id counts as in use.
        var folderGuid = NormalizeGuid(WinPath.GetFileName(dir));
        if (folderGuid is not null && vmIds.Contains(folderGuid)) return true;
        if (files.Any(used.Contains)) return true;

        // The folder is also in use if any VM's config, snapshot, paging or disk path lies inside
        // it.
        foreach (var vm in vms)
        {
            if (WinPath.IsUnder(vm.ConfigurationLocation, dir)) return true;
            if (WinPath.IsUnder(vm.SnapshotFileLocation, dir)) return true;
            if (WinPath.IsUnder(vm.SmartPagingFilePath, dir)) return true;
            if (vm.Disks.Any(d => WinPath.IsUnder(d.Path, dir))) return true;
        }

        return false;
    }

    /// <summary>
    /// Unreadable files yield size 0 and DateTime.MinValue, so sums and maxima never throw.
    /// </summary>
    private FileMeta Meta(string path)
    {
        try { return _fs.GetFileMeta(path); }
        catch { return new FileMeta(0, DateTime.MinValue); }
    }

    private static IEnumerable<string> Safe(Func<IEnumerable<string>> list)
    {
        // ToList forces enumeration inside the try, so errors raised during lazy enumeration are
        // also caught.
        try { return list().ToList(); }
        catch { return Array.Empty<string>(); }
    }

    private static string? LeadingGuid(string fileName)
    {
        // Names shorter than a GUID's 36 characters give null, and the caller skips them.
        if (fileName.Length < 36) return null;
        return fileName[..36];
    }

    internal static string? NormalizeGuid(string? s)
    {
        if (s is null) return null;
        // Braced and plain forms both parse to the lowercase hyphenated "D" form, so folder names,
        // file names and VM ids compare equal.
        return Guid.TryParse(s.Trim('{', '}'), out var g) ? g.ToString("D") : null;
    }
}
