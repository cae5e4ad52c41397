using System.Text;
using HyperVCleanup.Core;

namespace HyperVCleanup.Core.Tests;

public class SettingsAndLogTests
{
    [Fact]
    public void Settings_SaveAndLoadWithDefaultBackupFolder()
    {
        var settings = new AppSettings { DiskNamePattern = "{vmname}-{n}", ExtraScanFolders = { @"F:\Disks" } };

        Assert.True(settings.EnsureDefaultBackupFolder(new HostInfo { VirtualHardDiskPath = @"D:\Hyper-V\Virtual Hard Disks" }));
        Assert.False(settings.EnsureDefaultBackupFolder(new HostInfo { VirtualHardDiskPath = @"E:\Other" }));
        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();

        Assert.Equal(@"D:\Hyper-V Cleanup Backup", loaded.BackupFolder);
        Assert.Equal("{vmname}-{n}", loaded.DiskNamePattern);
        Assert.Equal(new[] { @"F:\Disks" }, loaded.ExtraScanFolders);
        Assert.Equal((CleanupMode.MoveToBackup, ThemeChoice.System), (loaded.DefaultCleanupMode, loaded.Theme));

        File.WriteAllText(SettingsStore.SettingsFile, "{ broken");
        Assert.Equal("", SettingsStore.Load().BackupFolder);
        File.Delete(SettingsStore.SettingsFile);
    }

    [Fact]
    public void UpdateCheck_ParsesComparesAndDecodesVersions()
    {
        Assert.Equal(new Version(1, 0, 3), UpdateCheck.ParseVersion("Version 1.0.3 (build 2026.06.14)"));
        Assert.Null(UpdateCheck.ParseVersion("7"));
        Assert.True(UpdateCheck.IsNewer(new Version(1, 0, 1), new Version(1, 0)));
        Assert.False(UpdateCheck.IsNewer(new Version(1, 0, 0, 0), new Version(1, 0)));

        var utf16 = new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("2.1.0\r\n")).ToArray();
        Assert.Equal("2.1.0", UpdateCheck.DecodeText(utf16));
        Assert.Equal("2.1.0", UpdateCheck.DecodeText(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("2.1.0\n")).ToArray()));
    }

    [Fact]
    public void FileLog_WritesOneLinePerEntryToANewFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "logs");

        var log = new FileLog(folder);
        log.Write(new LogEntry(new DateTime(2026, 12, 15, 10, 0, 0), LogLevel.Error, "Delete failed"));
        log.Write(new LogEntry(new DateTime(2026, 12, 15, 10, 0, 1), LogLevel.Success, "Done"));

        var lines = File.ReadAllLines(log.FilePath);
        Assert.Equal(2, lines.Length);
        Assert.Matches(@"^2026-12-15 10:00:00 +Error +Delete failed$", lines[0]);
        Directory.Delete(Path.GetDirectoryName(folder)!, true);
    }
}
