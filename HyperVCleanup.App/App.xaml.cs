using System.Windows;
using HyperVCleanup.Core;

namespace HyperVCleanup.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The brushes must exist before the first window binds to them.
        ThemeManager.Set(SettingsStore.Load().Theme);
        new MainWindow().Show();
    }
}
