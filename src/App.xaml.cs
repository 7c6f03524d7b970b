/*
 * Either finishes a pending self-update for the passed process id, showing any error, then exits,
 * or opens the main window.
 */
using System.Globalization;
using System.Windows;

namespace Ralraren.Patcher;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A downloaded candidate is started with these two arguments by PatcherSelfUpdate.EnsureCurrentAsync.
        if (e.Args is ["--complete-launcher-update", var pid])
        {
            try { await PatcherSelfUpdate.CompleteAsync(int.Parse(pid, CultureInfo.InvariantCulture)); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Ralraren"); }
            // No window is shown on this path, so ending the app is left to this explicit call.
            Shutdown();
            return;
        }
        new MainWindow().Show();
    }
}
