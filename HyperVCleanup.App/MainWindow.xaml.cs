/*
 * Drives the main window of a Hyper-V cleanup tool. On load it may start an update check, then it
 * analyzes the host through the Hyper-V provider and file system. The result fills bindable
 * collections of VM rows, unrelated items (orphans), empty replica folders and summary tiles. Row
 * checkboxes call back into SelectionChanged, which refreshes the apply state, the selection text
 * and the tiles. Applying confirms in a dialog, builds an ApplyRequest and runs the executor on a
 * worker thread while entries stream into the on-screen log and a log file. Closing the overlay
 * after a real run re-analyzes the host.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using HyperVCleanup.Core;

namespace HyperVCleanup.App;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The analyzer and the executor both receive these two instances, so scanning and applying go
    /// through the same file system and Hyper-V access.
    /// </summary>
    private readonly IFileSystem _fs = new RealFileSystem();
    private readonly IHyperVProvider _hv = new PowerShellHyperVProvider();
    /// <summary>
    /// Loaded at construction and reloaded at the start of every analysis; the apply step reads
    /// this in-memory copy, including a backup folder chosen in the apply dialog.
    /// </summary>
    private AppSettings _settings = SettingsStore.Load();

    /// <summary>
    /// Holds every VM of the last result; hiding happens only in VmView's filter.
    /// </summary>
    private readonly ObservableCollection<VmRow> _vms = new();
    public string HostName { get; private set; } = Environment.MachineName;
    public string LastScanText { get; private set; } = "";
    public ObservableCollection<string> Warnings { get; } = new();
    public IReadOnlyList<Tile> Tiles { get; private set; } = Array.Empty<Tile>();
    public ObservableCollection<OrphanRow> Orphans { get; } = new();
    public IReadOnlyList<string> EmptyFolders { get; private set; } = Array.Empty<string>();
    public LogList Log { get; } = new LogList();
    public string LogPath { get; private set; } = "";
    /// <summary>
    /// Starts true, so rows without actions are hidden until the user turns the filter off.
    /// </summary>
    private bool _hide = true;
    private string _overlayTitle = "";
    private string _updateText = "";
    /// <summary>
    /// Null until the first analysis succeeds; a later failed analysis leaves the previous result
    /// in place.
    /// </summary>
    private AnalysisResult? _result;
    /// <summary>
    /// Read by CloseOverlay_Click to decide whether the host may have changed and needs a fresh
    /// scan.
    /// </summary>
    private bool _lastRunWasDry;
    private bool _isBusy;
    private bool _overlay;
    private bool _showLog;

    public MainWindow()
    {
        InitializeComponent();
        // The default view wraps _vms, so filtering affects only what the grid shows, not the
        // collection itself.
        VmView = System.Windows.Data.CollectionViewSource.GetDefaultView(_vms);
        // Hiding only applies to rows with no actions; a VM that could not be read completely stays
        // visible even when it has nothing to apply.
        VmView.Filter = o => !HideVmsWithoutActions || (o is VmRow row && (row.Finding.HasActions || row.Finding.Status == VmStatus.Warning));
        DataContext = this;
        Loaded += async (_, _) =>
        {
            if (_settings.CheckForUpdates)
            {
                // Not awaited, so the analysis starts at once and the banner appears whenever the
                // check completes.
                CheckForUpdateAsync();
            }
            await AnalyzeAsync();
        };
        ThemeManager.Changed += OnThemeChanged;
        // ThemeManager is static; unsubscribing on close stops it from calling into a closed
        // window.
        Closed += (_, _) => ThemeManager.Changed -= OnThemeChanged;
    }

    public string UpdateText
    {
        get => _updateText;
        private set
        {
            _updateText = value;
            Raise();
            // HasUpdate is computed from this text, so it is raised too; an empty string hides the
            // banner.
            Raise(nameof(HasUpdate));
        }
    }

    public bool HasUpdate => UpdateText.Length > 0;

    private async Task CheckForUpdateAsync()
    {
        var result = await UpdateCheck.CheckAsync(CurrentVersion);
        if (result.UpdateAvailable)
        {
            // ToString(3) shows major.minor.build, e.g. 2.1.0 for assembly version 2.1.0.0.
            UpdateText = $"Version {result.Remote} is available (you have {CurrentVersion.ToString(3)}). ";
        }
    }

    private void DismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        UpdateText = "";
    }

    /// <summary>
    /// Opens the target with the shell's default handler; any failure is shown in a message box
    /// instead of escaping the click handler.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "SOLVETEC Hyper-V Cleanup");
        }
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://www.solvetec.example/hyperVcleanup");
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        OpenUrl(e.Uri.AbsoluteUri);
        // Marked handled so the hyperlink does not navigate on its own as well.
        e.Handled = true;
    }

    public string ThemeGlyph => ThemeManager.IsDark ? "\uE706" : "\uE708"; // sun when dark / moon when light

    public string ThemeToolTip => ThemeManager.IsDark ? "Switch to light mode" : "Switch to dark mode";

    private void OnThemeChanged()
    {
        // ThemeGlyph and ThemeToolTip are computed from ThemeManager.IsDark, so each is raised
        // explicitly.
        RaiseAll(nameof(ThemeGlyph), nameof(ThemeToolTip));
        if (_result != null)
        {
            // Repopulating rebuilds rows and tiles for the new theme; keepSelection keeps the
            // check marks and avoids adding the result's warnings again.
            Populate(_result, keepSelection: true);
        }
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        ThemeChoice choice = ThemeManager.IsDark ? ThemeChoice.Light : ThemeChoice.Dark;
        ThemeManager.Set(choice);
        try
        {
            // A fresh copy is loaded so that only the theme changes on disk; the in-memory
            // settings are then updated to match.
            AppSettings settings = SettingsStore.Load();
            settings.Theme = choice;
            SettingsStore.Save(settings);
            _settings.Theme = choice;
        }
        catch
        {
            // The choice still applies for this session.
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void Raise([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    private void RaiseAll(params string[] names) { foreach (var n in names) { Raise(n); } }

    public string VersionText => "Version " + CurrentVersion.ToString(3);

    private static Version CurrentVersion =>
        typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 0, 0);
    public ICollectionView VmView { get; }

    public bool HasEmptyFolders => EmptyFolders.Count > 0;
    public string EmptyFoldersText => _settings.AutoRemoveEmptyReplicaFolders
        ? $"{EmptyFolders.Count} empty replication folder(s) found. They are removed automatically when you apply."
        : $"{EmptyFolders.Count} empty replication folder(s) found. Automatic removal is turned off in Settings.";
    /// <summary>
    /// False before the first result, so the no-orphans message does not appear before anything has
    /// been scanned.
    /// </summary>
    public bool NoOrphans => _result != null && Orphans.Count == 0;

    public bool HideVmsWithoutActions
    {
        get => _hide;
        set
        {
            _hide = value;
            Raise();
            // Refresh reruns the VmView filter with the new value.
            VmView.Refresh();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        // CanApply and IsIdle depend on this flag, so they are raised with it.
        private set { _isBusy = value; RaiseAll(nameof(IsBusy), nameof(IsIdle), nameof(CanApply)); }
    }
    public bool IsIdle => !_isBusy;
    public bool IsOverlayVisible
    {
        get => _overlay;
        private set { _overlay = value; Raise(); }
    }
    public string OverlayTitle
    {
        get => _overlayTitle;
        private set { _overlayTitle = value; Raise(); }
    }
    public bool ShowLog
    {
        get => _showLog;
        private set { _showLog = value; Raise(); }
    }

    private int SelectedVmCount => _vms.Count(v => v.IsSelected);
    private int SelectedOrphanCount => Orphans.Count(o => o.IsSelected);
    private bool WillRemoveEmptyFolders => _settings.AutoRemoveEmptyReplicaFolders && EmptyFolders.Count > 0;
    /// <summary>
    /// Apply is possible with nothing selected when empty folders will be removed: 0 VMs, 0 orphans
    /// and 2 empty folders with auto-removal on gives true.
    /// </summary>
    public bool CanApply => IsIdle && _result != null && (SelectedVmCount + SelectedOrphanCount > 0 || WillRemoveEmptyFolders);
    /// <summary>
    /// The count covers VMs and orphans only; empty folders are not included.
    /// </summary>
    public string ApplyButtonText => $"Apply selected ({SelectedVmCount + SelectedOrphanCount})";
    public string OrphanSelectionText => $"Selected: {SelectedOrphanCount} of {Orphans.Count} · {Format.Size(Orphans.Where(o => o.IsSelected).Sum(o => o.Item.SizeBytes))}";

    private void SelectionChanged()
    {
        // Called by each row when its checkbox changes and at the end of Populate; the space tile
        // depends on the selection, so tiles are rebuilt each time.
        RaiseAll(nameof(CanApply), nameof(ApplyButtonText), nameof(OrphanSelectionText));
        BuildTiles();
    }

    private async Task AnalyzeAsync()
    {
        IsBusy = true;
        ShowLog = false;
        OverlayTitle = "Analyzing the Hyper-V host…";
        IsOverlayVisible = true;
        // Cleared before each scan; Populate refills them from the new result.
        Warnings.Clear();

        try
        {
            // Reloaded so that changes saved in the settings dialog take effect.
            _settings = SettingsStore.Load();
            Inventory inventory = await _hv.GetInventoryAsync();

            // Saved only when the call reports that it changed the settings.
            if (_settings.EnsureDefaultBackupFolder(inventory.Host))
            {
                try { SettingsStore.Save(_settings); } catch { /* analysis continues with the setting in memory */ }
            }

            // The worker lambda captures this local rather than the field.
            AppSettings settings = _settings;
            // Analysis runs on the thread pool; after the await, Populate runs back on the UI
            // thread.
            _result = await Task.Run(() => new Analyzer(_fs, settings).Analyze(inventory));
            Populate(_result);
        }
        catch (Exception exception)
        {
            Warnings.Add("The analysis failed: " + exception.Message);
        }
        finally
        {
            IsBusy = false;
            IsOverlayVisible = false;
        }
    }

    private void Populate(AnalysisResult r, bool keepSelection = false)
    {
        // An empty host name from the inventory falls back to the local machine name.
        HostName = r.Inventory.Host.HostName.Length > 0 ? r.Inventory.Host.HostName : Environment.MachineName;
        // Shows local time and VM count, e.g. "Last scan: 14:05 · 12 VMs".
        LastScanText = $"Last scan: {r.AnalyzedAtUtc.ToLocalTime():HH:mm} · {r.Vms.Count} VMs";

        if (!keepSelection)
        {
            foreach (string warning in r.Warnings)
            {
                Warnings.Add(warning);
            }
        }

        // Check states are keyed by finding and item objects, so they carry over only when the
        // same objects return, as when a theme change repopulates the same result.
        var previousVms = _vms.ToDictionary(v => v.Finding, v => v.IsSelected);
        var previousOrphans = Orphans.ToDictionary(o => o.Item, o => o.IsSelected);

        _vms.Clear();
        foreach (VmFinding finding in r.Vms)
        {
            var row = new VmRow(finding, r.Inventory.Host);
            if (keepSelection && previousVms.TryGetValue(finding, out bool sel))
            {
                row.IsSelected = sel;
            }
            row.SelectionChanged = SelectionChanged;
            _vms.Add(row);
        }
        VmView.Refresh();

        Orphans.Clear();
        // Orphans are grouped by kind, then sorted by path ignoring case.
        foreach (OrphanItem item in r.Orphans.OrderBy(o => o.Kind).ThenBy(o => o.Path, StringComparer.OrdinalIgnoreCase))
        {
            var row = new OrphanRow(item);
            if (keepSelection && previousOrphans.TryGetValue(item, out bool sel))
            {
                row.IsSelected = sel;
            }
            row.SelectionChanged = SelectionChanged;
            Orphans.Add(row);
        }

        EmptyFolders = r.EmptyReplicaFolders;
        RaiseAll(nameof(HostName), nameof(LastScanText), nameof(EmptyFolders), nameof(HasEmptyFolders), nameof(EmptyFoldersText), nameof(NoOrphans));
        // One final call refreshes the derived texts and the tiles.
        SelectionChanged();
    }

    private void BuildTiles()
    {
        if (_result == null)
        {
            return;
        }
        // Counts disk operations of VMs needing a rename whose file name really changes, ignoring
        // case: D:\a\x.vhdx to E:\b\X.VHDX counts 0; x.vhdx to y.vhdx counts 1.
        int renames = _result.Vms.Where(v => v.NeedsRename).SelectMany(v => v.DiskOperations).Count(o => !WinPath.GetFileName(o.SourcePath).Equals(WinPath.GetFileName(o.DestinationPath), StringComparison.OrdinalIgnoreCase));

        var green = Format.Brush("#04753C");
        var orange = Format.Brush("#B26A00");
        var blue = Format.Brush("#2563B0");
        var red = Format.Brush("#C0392B");
        var gray = Format.Brush("#5B6660");

        // The "Unrelated items" tile counts all orphans, while the space tile sums the sizes of
        // selected orphans only.
        Tiles = new[]
        {
            new Tile { Glyph = "\uE7F4", Value = _result.Vms.Count.ToString(), Label = "Virtual machines", Background = green },
            new Tile { Glyph = "\uE8DE", Value = _result.Vms.Count(v => v.NeedsMove).ToString(), Label = "Need storage move", Background = orange },
            new Tile { Glyph = "\uE8AC", Value = renames.ToString(), Label = "Disks to rename", Background = blue },
            new Tile { Glyph = "\uE74D", Value = _result.Orphans.Count.ToString(), Label = "Unrelated items", Background = red },
            new Tile { Glyph = "\uEDA2", Value = Format.Size(Orphans.Where(o => o.IsSelected).Sum(o => o.Item.SizeBytes)), Label = "Space to reclaim", Background = gray }
        };
        Raise(nameof(Tiles));
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_result == null)
        {
            return;
        }
        var vms = _vms.Where(v => v.IsSelected).Select(v => v.Finding).ToList();
        var orphans = Orphans.Where(o => o.IsSelected).Select(o => o.Item).ToList();
        // Zero when auto-removal is off, so the dialog reports no folder removal.
        int foldersToRemove = _settings.AutoRemoveEmptyReplicaFolders ? EmptyFolders.Count : 0;

        var window = new ApplyWindow(vms, orphans, foldersToRemove, _result.Inventory.Host, _settings, _fs) { Owner = this };
        // Cancelling leaves the selection and settings untouched.
        if (window.ShowDialog() != true)
        {
            return;
        }

        // The folder is saved only when it was used (backup mode with orphans) and differs from
        // the stored one, compared ignoring case like Windows paths.
        if (window.SelectedMode == CleanupMode.MoveToBackup && orphans.Count > 0
            && !string.Equals(window.BackupFolder, _settings.BackupFolder, StringComparison.OrdinalIgnoreCase))
        {
            _settings.BackupFolder = window.BackupFolder;
            try { SettingsStore.Save(_settings); } catch { /* the cleanup continues with the folder in memory */ }
        }

        var request = new ApplyRequest
        {
            Analysis = _result,
            Vms = vms,
            Orphans = orphans,
            Mode = window.SelectedMode,
            BackupFolder = window.BackupFolder,
            DryRun = window.DryRun,
            RemoveEmptyReplicaFolders = _settings.AutoRemoveEmptyReplicaFolders
        };

        await RunApplyAsync(request);
    }

    private async Task RunApplyAsync(ApplyRequest req)
    {
        _lastRunWasDry = req.DryRun;
        IsBusy = true;
        Log.Clear();
        ShowLog = true;
        OverlayTitle = req.DryRun ? "Dry run: checking what would happen…" : "Applying actions…";
        IsOverlayVisible = true;

        FileLog? fileLog = null;
        try
        {
            // A failing log file does not stop the run; LogPath then carries the error text, which
            // OpenLog_Click recognizes by the missing "Log: " prefix.
            fileLog = new FileLog(SettingsStore.LogFolder);
            LogPath = "Log: " + fileLog.FilePath;
        }
        catch (Exception logException)
        {
            LogPath = "Log file could not be created: " + logException.Message;
        }
        Raise(nameof(LogPath));

        // Progress created on the UI thread posts each report back to it, so Log is updated on the
        // UI thread even though the executor reports from a worker.
        var progress = new Progress<LogEntry>(entry =>
        {
            Log.Add(new LogRow(entry));
            try { fileLog?.Write(entry); } catch { /* never interrupt the run for a log problem */ }
        });

        try
        {
            var executor = new Executor(_fs, _hv);
            ApplySummary summary = await Task.Run(() => executor.ApplyAsync(req, progress));
            OverlayTitle = summary.Failed == 0
                ? (req.DryRun ? "Dry run finished. Nothing was changed." : "All actions finished.")
                : $"Finished with {summary.Failed} error(s). See the log.";
        }
        catch (Exception exception)
        {
            Log.Add(new LogRow(new LogEntry(DateTime.Now, LogLevel.Error, exception.Message)));
            try { fileLog?.Write(new LogEntry(DateTime.Now, LogLevel.Error, exception.Message)); } catch { }
            // The overlay stays open with this message until the user closes it.
            OverlayTitle = "Stopped: " + exception.Message;
        }
        finally
        {
            // The overlay is not hidden here; its result title stays until CloseOverlay_Click.
            IsBusy = false;
        }
    }

    private async void CloseOverlay_Click(object sender, RoutedEventArgs e)
    {
        IsOverlayVisible = false;
        // A dry run changed nothing, so no re-scan is needed.
        if (!_lastRunWasDry)
        {
            await AnalyzeAsync();
        }
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        // Strips the 5-character prefix: "Log: C:\run.log" gives "C:\run.log"; an error text gives
        // "", which does not exist, so nothing opens.
        string path = LogPath.StartsWith("Log: ") ? LogPath.Substring(5) : "";
        if (System.IO.File.Exists(path))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e) => await AnalyzeAsync();
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy)
        {
            return;
        }
        // Host is null before the first successful analysis.
        var window = new SettingsWindow(SettingsStore.Load(), _result?.Inventory.Host) { Owner = this };
        if (window.ShowDialog() == true)
        {
            // Re-analysis runs only when the dialog is confirmed, so new settings apply to the
            // lists.
            await AnalyzeAsync();
        }
    }

    /// <summary>
    /// Each row is changed through IsSelected, the same property a checkbox click sets.
    /// </summary>
    private void SelectAllOrphans_Click(object sender, RoutedEventArgs e) { foreach (var o in Orphans) { o.IsSelected = true; } }
    private void SelectNoOrphans_Click(object sender, RoutedEventArgs e) { foreach (var o in Orphans) { o.IsSelected = false; } }
}
