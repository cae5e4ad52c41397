using System.Text.Json;

namespace HyperVCleanup.Core;

/// <summary>
/// Settings kept per machine.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Initial values are kept for any property missing from the JSON file.
    /// </summary>
    public CleanupMode DefaultCleanupMode { get; set; } = CleanupMode.MoveToBackup;
    public string BackupFolder { get; set; } = "";
    public bool AllowLiveStorageMigration { get; set; } = false;
    public bool AutoRemoveEmptyReplicaFolders { get; set; } = true;
    public bool RenameDisks { get; set; } = true;
    /// <summary>
    /// {n} is the 1-based disk position from the controller order.
    /// </summary>
    public string DiskNamePattern { get; set; } = "{vmname}_disk{n}";

    /// <summary>
    /// Accepts disk names that keep the pattern but use a drive letter (for example
    /// WIN2022_C.vhdx) instead of the generated disk number, and leaves them as they are.
    /// Turn this off to rename such disks to the pattern.
    /// </summary>
    public bool AcceptLetterNames { get; set; } = true;

    public bool CheckForUpdates { get; set; } = true;
    public List<string> ExtraScanFolders { get; set; } = new();
    public ThemeChoice Theme { get; set; } = ThemeChoice.System;

    public const string DefaultBackupFolderName = "Hyper-V Cleanup Backup";

    /// <summary>
    /// Fills in the backup folder the first time it is needed, on the same drive as
    /// the Hyper-V disks. Returns true when the folder had to be assigned.
    /// </summary>
    public bool EnsureDefaultBackupFolder(HostInfo host)
    {
        // An existing value is never overwritten. Whitespace counts as unset.
        if (!string.IsNullOrWhiteSpace(BackupFolder)) return false;

        var drive = WinPath.GetRoot(host.VirtualHardDiskPath);
        // When the VHD path is unset, the folder stays empty and the method returns false.
        if (drive.Length == 0) return false;

        BackupFolder = WinPath.Combine(drive, DefaultBackupFolderName);
        return true;
    }
}

public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// CommonApplicationData makes the settings shared by all users of the machine.
    /// </summary>
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLVETEC", "HyperVCleanup");

    public static string SettingsFile => Path.Combine(DataFolder, "settings.json");
    public static string LogFolder => Path.Combine(DataFolder, "logs");

    /// <summary>
    /// Any read or parse error, or a JSON null, falls back silently to defaults without rewriting
    /// the file.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile), Options) ?? new AppSettings();
        }
        catch { }

        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        // Unlike Load, errors here reach the caller.
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, Options));
    }
}
