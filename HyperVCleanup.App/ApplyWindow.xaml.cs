using System.Windows;
using HyperVCleanup.Core;

namespace HyperVCleanup.App;

/// <summary>Confirms an apply run: what will happen, the cleanup mode, the backup folder and the space per drive.</summary>
public partial class ApplyWindow : Window
{
    private readonly List<VmFinding> _vms;
    private readonly List<OrphanItem> _orphans;
    private readonly IFileSystem _fs;
    private List<VolumeNeed> _needs = new();

    public ApplyWindow(List<VmFinding> vms, List<OrphanItem> orphans, int foldersToRemove, HostInfo host, AppSettings settings, IFileSystem fs)
    {
        InitializeComponent();
        _vms = vms;
        _orphans = orphans;
        _fs = fs;

        VmText.Text = vms.Count == 0
            ? "No VMs to migrate."
            : $"{vms.Count} VM(s) to migrate (Hyper-V default folders: {host.VirtualHardDiskPath}, {host.VirtualMachinePath}):\n" +
              string.Join("\n", vms.Select(v => $"  {v.Vm.Name} → " + string.Join(", ", v.DiskOperations
                  .Select(o => WinPath.GetDirectoryName(o.DestinationPath)).Append(v.NewVirtualMachinePath ?? "")
                  .Where(p => p.Length > 0).Distinct(WinPath.Comparer))));
        OrphanText.Text = orphans.Count == 0
            ? "No unrelated items."
            : $"{orphans.Count} unrelated item(s), {Format.Size(orphans.Sum(o => o.SizeBytes))} in total.";
        FolderText.Text = foldersToRemove > 0 ? $"{foldersToRemove} empty replication folder(s) will be removed." : "";

        BackupMode.IsChecked = settings.DefaultCleanupMode == CleanupMode.MoveToBackup;
        DeleteMode.IsChecked = settings.DefaultCleanupMode == CleanupMode.Delete;
        BackupFolderBox.Text = settings.BackupFolder;
        BackupMode.Checked += (_, _) => RefreshSpace();
        DeleteMode.Checked += (_, _) => RefreshSpace();
        BackupFolderBox.TextChanged += (_, _) => RefreshSpace();
        RefreshSpace();
    }

    public CleanupMode SelectedMode => DeleteMode.IsChecked == true ? CleanupMode.Delete : CleanupMode.MoveToBackup;
    public string BackupFolder => BackupFolderBox.Text.Trim();
    public bool DryRun => DryRunBox.IsChecked == true;

    private void RefreshSpace()
    {
        _needs = SpaceCheck.Compute(_fs, _vms, _orphans, SelectedMode, BackupFolder);
        NoSpaceNeeded.Visibility = _needs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SpaceList.ItemsSource = _needs.Select(n => new
        {
            Text = $"{n.Volume}  needs {Format.Size(n.RequiredBytes)} + {Format.Size(VolumeNeed.Headroom)} reserve, " +
                   $"free {(n.IsKnown ? Format.Size(n.FreeBytes!.Value) : "unknown")} ({n.Reason}){(n.IsEnough ? "" : " – NOT ENOUGH SPACE")}",
            Brush = n.IsEnough ? Foreground : Format.Brush("#C0392B")
        }).ToList();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedMode == CleanupMode.MoveToBackup && _orphans.Count > 0 && BackupFolder.Length == 0)
        {
            MessageBox.Show(this, "Enter a backup folder for the unrelated items, or choose to delete them.", Title);
            return;
        }
        var shortDrives = _needs.Where(n => !n.IsEnough).Select(n => n.Volume).ToList();
        if (!DryRun && shortDrives.Count > 0)
        {
            MessageBox.Show(this, $"Not enough free space on {string.Join(", ", shortDrives)}. Free up space or start a dry run.", Title);
            return;
        }
        DialogResult = true;
    }
}
