namespace HyperVCleanup.Core;

/// <summary>
/// Only in backup mode does SpaceCheck charge orphans from other drives to the backup drive.
/// </summary>
public enum CleanupMode
{
    MoveToBackup,
    Delete
}

public enum LogLevel { Info, Success, Warning, Error }

public enum OrphanKind
{
    DiskFile,        // .vhd/.vhdx/.avhd/.avhdx
    ReplicaFolder,
    ConfigurationFile
}

/// <summary>Theme choice.</summary>
public enum ThemeChoice
{
    /// <summary>Follow the Windows app theme.</summary>
    System,
    Light,
    Dark
}
