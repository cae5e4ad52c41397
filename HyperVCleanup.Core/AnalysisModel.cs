namespace HyperVCleanup.Core;

/// <summary>
/// One status per finding. A new finding starts as NoAction until a rule or a read problem changes
/// it.
/// </summary>
public enum VmStatus
{
    /// <summary>Everything is in order – no rule matches.</summary>
    NoAction,
    /// <summary>At least one tidy-up rule matches.</summary>
    ActionRecommended,
    /// <summary>The VM could not be read completely – storage unknown.</summary>
    Warning,
    /// <summary>Replica/test replica copy.</summary>
    ReplicaCopy
}

/// <summary>One resolved VM with everything the analysis decided for it.</summary>
public sealed class VmFinding
{
    public required VmInfo Vm { get; init; }
    public VmStatus Status { get; set; } = VmStatus.NoAction;

    /// <summary>Storage folders do not match the VM path.</summary>
    public bool NeedsMove { get; set; }
    /// <summary>Folders need to be renamed.</summary>
    public bool NeedsRename { get; set; }

    /// <summary>The path the top folder should get after the operation.</summary>
    public string? NewVirtualMachinePath { get; set; }

    /// <summary>Additionally move the snapshot path under the new path.</summary>
    public bool MoveSnapshotPath { get; set; }
    public bool MoveSmartPagingPath { get; set; }

    /// <summary>Disk renames that go with the operation.</summary>
    public List<DiskRename> DiskOperations { get; } = new();

    /// <summary>
    /// Only the move and rename flags count as actions. Disk operations alone do not make a finding
    /// actionable.
    /// </summary>
    public bool HasActions => NeedsMove || NeedsRename;

    /// <summary>Must not be moved/renamed while running.</summary>
    public bool BlockedWhileRunning { get; set; }
    /// <summary>
    /// SpaceCheck only counts findings where this is true, so a VM that is blocked while running
    /// adds nothing to any drive's need.
    /// </summary>
    public bool CanApply => HasActions && !BlockedWhileRunning;

    /// <summary>Sum of the sizes of the disks (for space-check estimation).</summary>
    public long TotalDiskBytes { get; set; }

    /// <summary>Current root path of the VM.</summary>
    public string CurrentLocation { get; set; } = "";

    /// <summary>Explanatory notes for the report.</summary>
    public List<string> Notes { get; } = new();
}

/// <summary>A leftover whose owning VM is gone.</summary>
public sealed class OrphanItem
{
    /// <summary>
    /// Path points to a disk or configuration file, or to a replica folder, depending on Kind.
    /// </summary>
    public OrphanKind Kind { get; init; }
    public string Path { get; init; } = "";

    /// <summary>Expected data size (disk file / folder).</summary>
    public long SizeBytes { get; init; }

    public string Reason { get; init; } = "";

    /// <summary>All files the operation moves for this object.</summary>
    public List<string> Files { get; init; } = new();

    /// <summary>Last change of the single file or the newest file in the folder.</summary>
    public DateTime LastWriteUtc { get; init; } = DateTime.MinValue;

    /// <summary>Whether the item is offered checked.</summary>
    public bool SuggestSelected { get; init; } = true;
}

/// <summary>Complete analysis result incl. warnings.</summary>
public sealed class AnalysisResult
{
    public required Inventory Inventory { get; init; }
    public List<VmFinding> Vms { get; } = new();
    public List<OrphanItem> Orphans { get; } = new();
    /// <summary>
    /// These are kept apart from Orphans. They are bare paths with no size, so they never enter the
    /// space check.
    /// </summary>
    public List<string> EmptyReplicaFolders { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Taken when the result object is created, in UTC.
    /// </summary>
    public DateTime AnalyzedAtUtc { get; init; } = DateTime.UtcNow;
}
