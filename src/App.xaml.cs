using System.Diagnostics;
using System.Windows;

namespace Otocic;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // --snapshot FOLDER: renders the island and the settings to PNG files, then shuts down.
        if (e.Args is ["--snapshot", var folder, ..])
        {
            Snapshot.Run(folder);
            return;
        }

        var settings = Settings.Load();
        new IslandWindow(settings).Show();
        // A new user is asked for permissions once.
        if (!settings.PermissionsAsked)
        {
            settings.PermissionsAsked = true;
            settings.Notify();
            new SettingsWindow(settings, "permissions").Show();
        }
    }

    /// <summary>Starts the installed copy and ends this one.</summary>
    public void RestartFrom(string path)
    {
        Process.Start(path);
        Shutdown();
    }
}
