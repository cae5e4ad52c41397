using System.Windows;
using HyperVCleanup.Core;

namespace HyperVCleanup.App;

/// <summary>Edits every setting; the host's Hyper-V default folders are shown once a scan has run.</summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;

    public SettingsWindow(AppSettings settings, HostInfo? host)
    {
        InitializeComponent();
        _settings = settings;
        ModeBox.ItemsSource = Enum.GetValues<CleanupMode>();
        ThemeBox.ItemsSource = Enum.GetValues<ThemeChoice>();
        ExtraFoldersBox.Text = string.Join(Environment.NewLine, settings.ExtraScanFolders);
        HostFolders.Text = host == null
            ? "The Hyper-V default folders are shown after the first scan."
            : $"Hyper-V default folders on {host.HostName}: virtual hard disks {host.VirtualHardDiskPath}, virtual machines {host.VirtualMachinePath}.";
        DataContext = settings;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _settings.ExtraScanFolders = ExtraFoldersBox.Text
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        try
        {
            SettingsStore.Save(_settings);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "The settings could not be saved: " + exception.Message, Title);
            return;
        }
        ThemeManager.Set(_settings.Theme);
        DialogResult = true;
    }
}
