namespace HyperVCleanup.Core;

/// <summary>One virtual machine in the inventory.</summary>
public sealed class VmInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Raw state text. Only "Off" is interpreted, by IsOff.
    /// </summary>
    public string State { get; set; } = "";
    public int CheckpointCount { get; set; }

    /// <summary>"None", "Primary", "Replica", "ExtendedReplica", "TestReplica".</summary>
    public string ReplicationMode { get; set; } = "";
    public string ReplicationState { get; set; } = "";

    /// <summary>Path of the configuration.</summary>
    public string ConfigurationLocation { get; set; } = "";
    /// <summary>Snapshot path.</summary>
    public string SnapshotFileLocation { get; set; } = "";
    public string SmartPagingFilePath { get; set; } = "";

    public List<VmDisk> Disks { get; set; } = new();

    /// <summary>Shut down at the time of the analysis; compared not case-sensitively.</summary>
    public bool IsOff => State.Equals("Off", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Replica, extended replica and test replica count as copies. "Primary", "None" and an empty
    /// mode do not.
    /// </summary>
    public bool IsReplicaCopy => ReplicationMode.Equals("Replica", StringComparison.OrdinalIgnoreCase)
        || ReplicationMode.Equals("ExtendedReplica", StringComparison.OrdinalIgnoreCase)
        || ReplicationMode.Equals("TestReplica", StringComparison.OrdinalIgnoreCase);
}

/// <summary>One virtual hard disk drive of a VM.</summary>
public sealed class VmDisk
{
    public string Path { get; set; } = "";
    /// <summary>Every parent of a differencing chain, nearest first.</summary>
    public List<string> Parents { get; set; } = new();
    /// <summary>"IDE" or "SCSI".</summary>
    public string ControllerType { get; set; } = "";
    public int ControllerNumber { get; set; }
    public int ControllerLocation { get; set; }
}

/// <summary>The Hyper-V host and its default folders.</summary>
public sealed class HostInfo
{
    public string HostName { get; set; } = "";
    public string VirtualHardDiskPath { get; set; } = "";
    public string VirtualMachinePath { get; set; } = "";
    public List<string> ReplicaStoragePaths { get; set; } = new();
}

/// <summary>
/// Host data plus every VM read in one pass.
/// </summary>
public sealed class Inventory
{
    public HostInfo Host { get; set; } = new();
    public List<VmInfo> Vms { get; set; } = new();
}
