using HyperVCleanup.Core;

namespace HyperVCleanup.Core.Tests;

/// <summary>In-memory file system with Windows paths, case-insensitive; locked paths throw.</summary>
internal sealed class MemoryFileSystem : IFileSystem
{
    public Dictionary<string, FileMeta> Files { get; } = new(WinPath.Comparer);
    public HashSet<string> Directories { get; } = new(WinPath.Comparer);
    public HashSet<string> Locked { get; } = new(WinPath.Comparer);
    /// <summary>
    /// Free space keyed by drive root; a root with no entry reads as unknown.
    /// </summary>
    public Dictionary<string, long> Free { get; } = new(WinPath.Comparer);

    public void AddFile(string path, long size)
    {
        // Every file gets the same fixed UTC timestamp, so tests never depend on the clock.
        Files[WinPath.Normalize(path)] = new FileMeta(size, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        // Adding a file also registers its folder chain, so DirectoryExists and directory
        // enumeration see it.
        CreateDirectory(WinPath.GetDirectoryName(path));
    }

    public bool FileExists(string path) => Files.ContainsKey(WinPath.Normalize(path));
    public bool DirectoryExists(string path) => Directories.Contains(WinPath.Normalize(path));

    /// <summary>
    /// ToList takes a snapshot, so callers can delete or move files while iterating. Non-recursive
    /// listing keeps only files whose parent equals the directory.
    /// </summary>
    public IEnumerable<string> EnumerateFiles(string directory, bool recursive) => Files.Keys.Where(f => recursive
        ? WinPath.IsUnder(f, directory) : WinPath.PathEquals(WinPath.GetDirectoryName(f), directory)).ToList();

    /// <summary>
    /// Returns only direct children and leaves out the directory itself.
    /// </summary>
    public IEnumerable<string> EnumerateDirectories(string directory) => Directories
        .Where(d => !WinPath.PathEquals(d, directory) && WinPath.PathEquals(WinPath.GetDirectoryName(d), directory)).ToList();

    public FileMeta GetFileMeta(string path) =>
        Files.TryGetValue(WinPath.Normalize(path), out var meta) ? meta : throw new FileNotFoundException(path);

    public void CreateDirectory(string path)
    {
        // Walks up through parent folders, adding each one. It stops at the first folder already
        // present, since its ancestors were added with it, or when the path becomes empty.
        for (var p = WinPath.Normalize(path); p.Length > 0 && Directories.Add(p); p = WinPath.GetDirectoryName(p)) { }
    }

    public void MoveFile(string source, string destination)
    {
        Check(source);
        // The destination folder must already exist and the destination file must not, so a move
        // never overwrites.
        if (!DirectoryExists(WinPath.GetDirectoryName(destination)) || FileExists(destination)) throw new IOException(destination);
        // If the source is missing, GetFileMeta throws before any entry changes. Only the source
        // is checked against Locked.
        Files[WinPath.Normalize(destination)] = GetFileMeta(source);
        Files.Remove(WinPath.Normalize(source));
    }

    public void DeleteFile(string path)
    {
        Check(path);
        Files.Remove(WinPath.Normalize(path));
    }

    public void DeleteDirectory(string path, bool recursive)
    {
        Check(path);
        if (!DirectoryExists(path)) throw new DirectoryNotFoundException(path);
        // The lock check covers only the directory path, not the files inside it.
        var files = Files.Keys.Where(f => WinPath.IsUnder(f, path)).ToList();
        // A non-recursive delete fails if any file sits anywhere below or any child folder exists.
        if (!recursive && (files.Count > 0 || EnumerateDirectories(path).Any())) throw new IOException("Not empty: " + path);
        files.ForEach(f => Files.Remove(f));
        Directories.RemoveWhere(d => WinPath.IsUnder(d, path));
    }

    /// <summary>
    /// Text I/O is unsupported, so any test reaching these calls fails with NotSupportedException.
    /// </summary>
    public string ReadAllText(string path) => throw new NotSupportedException();
    public void WriteAllText(string path, string text) => throw new NotSupportedException();

    /// <summary>
    /// The root is looked up as given, without normalising.
    /// </summary>
    public long? GetFreeBytes(string root) => Free.TryGetValue(root, out var free) ? free : null;

    private void Check(string path)
    {
        if (Locked.Contains(WinPath.Normalize(path))) throw new IOException("The file is in use: " + path);
    }
}

/// <summary>Records the moves it is asked for; a VM named in Failing throws.</summary>
internal sealed class RecordingProvider : IHyperVProvider
{
    public Inventory Inventory { get; init; } = new();
    public List<VmFinding> Moved { get; } = new();
    public HashSet<string> Failing { get; } = new();

    public Task<Inventory> GetInventoryAsync(CancellationToken ct = default) => Task.FromResult(Inventory);

    public Task MoveStorageAsync(VmFinding finding, CancellationToken ct = default)
    {
        // A failing VM throws before it is recorded, so it never appears in Moved.
        if (Failing.Contains(finding.Vm.Name)) throw new InvalidOperationException("Move-VMStorage failed");
        Moved.Add(finding);
        return Task.CompletedTask;
    }
}

/// <summary>A host with one VM left in the replication folder and leftovers of every kind.</summary>
internal static class Scenario
{
    public const string Web01Id = "11111111-1111-1111-1111-111111111111";
    public const string Replica = @"E:\Replica\Hyper-V Replica";
    public const string LeftoverFolder = Replica + @"\Virtual hard disks\22222222-2222-2222-2222-222222222222";
    public const string LeftoverConfig = Replica + @"\Virtual Machines\33333333-3333-3333-3333-333333333333.vmcx";
    public const string EmptyFolder = Replica + @"\Virtual Machines\44444444-4444-4444-4444-444444444444";
    public const string LeftoverDisk = @"D:\Hyper-V\Virtual Hard Disks\old.vhdx";
    public const string ExtraDisk = @"F:\Disks\spare.vhdx";

    public static (MemoryFileSystem Fs, Inventory Inventory) Create()
    {
        var fs = new MemoryFileSystem();
        // WEB01's 40-byte disk sits in the replication folder on E:.
        fs.AddFile(Replica + @"\Virtual hard disks\" + Web01Id + @"\WEB01.vhdx", 40);
        fs.AddFile(@"D:\Hyper-V\Virtual Hard Disks\APP01_disk1.vhdx", 30);
        fs.AddFile(LeftoverFolder + @"\old.vhdx", 10);
        // The leftover folder holds 10 + 5 = 16 bytes, one of them in a subfolder.
        fs.AddFile(LeftoverFolder + @"\sub\old.avhdx", 5);
        fs.AddFile(LeftoverConfig, 1);
        fs.CreateDirectory(EmptyFolder);
        fs.AddFile(LeftoverDisk, 20);
        // This 7-byte disk on F: is found only through the extra scan folder in Analyze's default
        // settings.
        fs.AddFile(ExtraDisk, 7);

        var inventory = new Inventory
        {
            Host = new HostInfo
            {
                HostName = "HV01",
                VirtualHardDiskPath = @"D:\Hyper-V\Virtual Hard Disks",
                VirtualMachinePath = @"D:\Hyper-V",
                ReplicaStoragePaths = { @"E:\Replica" }
            },
            Vms =
            {
                new VmInfo
                {
                    // WEB01's configuration lives in the replication folder as well.
                    Id = Web01Id, Name = "WEB01", State = "Off", ReplicationMode = "None", ConfigurationLocation = Replica,
                    Disks = { new VmDisk { Path = Replica + @"\Virtual hard disks\" + Web01Id + @"\WEB01.vhdx", ControllerType = "SCSI" } }
                },
                new VmInfo
                {
                    Id = "55555555-5555-5555-5555-555555555555", Name = "APP01", State = "Running", ReplicationMode = "None",
                    ConfigurationLocation = @"D:\Hyper-V",
                    Disks = { new VmDisk { Path = @"D:\Hyper-V\Virtual Hard Disks\APP01_disk1.vhdx", ControllerType = "SCSI" } }
                }
            }
        };
        return (fs, inventory);
    }

    /// <summary>
    /// Passing settings replaces the default, so F:\Disks is not scanned unless the caller adds it
    /// again.
    /// </summary>
    public static AnalysisResult Analyze(MemoryFileSystem fs, Inventory inventory, AppSettings? settings = null) =>
        new Analyzer(fs, settings ?? new AppSettings { ExtraScanFolders = { @"F:\Disks" } }).Analyze(inventory);
}
