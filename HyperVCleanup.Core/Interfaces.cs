namespace HyperVCleanup.Core;

/// <summary>Size and last change of one file.</summary>
public sealed record FileMeta(long Size, DateTime LastWriteUtc);

/// <summary>File system abstraction.</summary>
public interface IFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);

    /// <summary>Returns entries of the directory with absolute paths.</summary>
    IEnumerable<string> EnumerateFiles(string directory, bool recursive);
    IEnumerable<string> EnumerateDirectories(string directory);

    /// <summary>
    /// SpaceCheck treats any exception from this call as a size of 0.
    /// </summary>
    FileMeta GetFileMeta(string path);

    void CreateDirectory(string path);

    void MoveFile(string source, string destination);
    void DeleteFile(string path);
    void DeleteDirectory(string path, bool recursive);

    string ReadAllText(string path);
    void WriteAllText(string path, string text);

    /// <summary>Free bytes on the volume, <c>null</c> if unknown.</summary>
    long? GetFreeBytes(string root);
}

/// <summary>Provider for inventory and the Hyper-V part of the migration.</summary>
public interface IHyperVProvider
{
    /// <summary>Full inventory incl. disks.</summary>
    Task<Inventory> GetInventoryAsync(CancellationToken ct = default);

    /// <summary>Moves a VM's storage per the finding.</summary>
    Task MoveStorageAsync(VmFinding finding, CancellationToken ct = default);
}
