using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using Mirara.Core;

namespace Mirara.Desktop;

/// <summary>
/// The desktop's start: one App, whose first window is the main window. Started as
/// `Mirara.exe --apply-update job.json` it is the update helper instead, and the new version it
/// starts gets `--reopen job.json` to open the connections the job recorded.
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App();
        if (args is ["--apply-update", var update]) { ApplyUpdate(update); return; }
        var connections = args is ["--reopen", var job] ? JsonSerializer.Deserialize<UpdateJob>(File.ReadAllText(job))?.Connections : null;
        if (connections is not { Length: > 0 }) { app.Run(new MainWindow()); return; }
        // The reopened windows share one Preferences, so one window's save keeps another's changes.
        var preferences = Preferences.Load();
        foreach (var connection in connections.Skip(1))
            new MainWindow(connection.Server, preferences, true, connection.User, reuseSavedConnection: true, initialWorkspace: connection.Workspace).Show();
        app.Run(new MainWindow(connections[0].Server, preferences, true, connections[0].User, reuseSavedConnection: true, initialWorkspace: connections[0].Workspace));
    }

    /// <summary>
    /// Waits for the desktop that prepared the job to exit, checks the signed release and the
    /// archive again, installs it over the closed installation and starts the new version.
    /// </summary>
    static void ApplyUpdate(string path)
    {
        try
        {
            var job = JsonSerializer.Deserialize<UpdateJob>(File.ReadAllText(path)) ?? throw new IOException("The update job is invalid.");
            try { using var parent = Process.GetProcessById(job.ParentProcess); parent.WaitForExit(); }
            catch (ArgumentException) { }
            var release = ProductUpdates.Verify(job.Manifest);
            var staged = ProductUpdates.Extract(job.Archive, Path.Combine(Path.GetDirectoryName(job.Archive)!, "staged"), release);
            ProductUpdates.Install(staged, job.Target);
            var start = new ProcessStartInfo(Path.Combine(job.Target, "Mirara.exe")) { UseShellExecute = false };
            start.ArgumentList.Add("--reopen");
            start.ArgumentList.Add(path);
            Process.Start(start)?.Dispose();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or System.Security.Cryptography.CryptographicException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show("The update could not be installed: " + exception.Message, "Mirara", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
