namespace HyperVCleanup.Core;

/// <summary>Disk rename: source and destination path.</summary>
public sealed record DiskRename(string SourcePath, string DestinationPath);
