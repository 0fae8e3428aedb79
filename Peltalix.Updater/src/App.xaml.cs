/*
 * Parses startup arguments into options and shows a main window built from them.
 */
using System.Windows;

namespace Peltalix.Updater;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var options = UpdaterOptions.Parse(e.Args);

        var window = new MainWindow(options);
        // Registers this window as the application's main window.
        MainWindow = window;
        window.Show();
    }
}
