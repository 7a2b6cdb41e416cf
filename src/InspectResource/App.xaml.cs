/*
 * Sets English, keeps the first command-line argument in PendingFile when it names an existing
 * file, and turns unhandled UI-thread exceptions into a temp-log line and a warning box.
 */
using System;
using System.IO;
using System.Windows;

namespace InspectResource;

public partial class App : Application
{
    public static string PendingFile;

    protected override void OnStartup(StartupEventArgs e)
    {
        InspectSpy.Core.AppSettings.Current.Language = "en";
        if (e.Args.Length > 0 && File.Exists(e.Args[0])) PendingFile = e.Args[0];
        DispatcherUnhandledException += (_, ex) =>
        {
            // Handled keeps the app running after the error.
            ex.Handled = true;
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "InspectResource_errors.log"),
                    DateTime.Now + "  " + ex.Exception + "\r\n"); } catch { }
            MessageBox.Show(ex.Exception.Message, "InspectResource", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        base.OnStartup(e);
    }
}
