namespace HyperVCleanup.Core;

/// <summary>One new log file per run, one line per entry.</summary>
public sealed class FileLog
{
    public string FilePath { get; }

    public FileLog(string folder)
    {
        Directory.CreateDirectory(folder);
        FilePath = Path.Combine(folder, $"apply_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.log");
        using (new FileStream(FilePath, FileMode.CreateNew)) { }
    }

    public void Write(LogEntry entry) =>
        File.AppendAllText(FilePath, $"{entry.Time:yyyy-MM-dd HH:mm:ss}  {entry.Level,-7}  {entry.Message}{Environment.NewLine}");
}
