namespace HyperVCleanup.Core;

/// <summary>IFileSystem over System.IO.</summary>
public sealed class RealFileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IEnumerable<string> EnumerateFiles(string directory, bool recursive) =>
        Directory.EnumerateFiles(directory, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

    public IEnumerable<string> EnumerateDirectories(string directory) => Directory.EnumerateDirectories(directory);

    /// <summary>FileInfo.Length throws FileNotFoundException for a missing file.</summary>
    public FileMeta GetFileMeta(string path)
    {
        var info = new FileInfo(path);
        return new FileMeta(info.Length, info.LastWriteTimeUtc);
    }

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void MoveFile(string source, string destination) => File.Move(source, destination);
    public void DeleteFile(string path) => File.Delete(path);
    public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

    public string ReadAllText(string path) => File.ReadAllText(path);
    public void WriteAllText(string path, string text) => File.WriteAllText(path, text);

    /// <summary>A share or a drive that is not ready gives null.</summary>
    public long? GetFreeBytes(string root)
    {
        try { return new DriveInfo(root).AvailableFreeSpace; }
        catch { return null; }
    }
}
