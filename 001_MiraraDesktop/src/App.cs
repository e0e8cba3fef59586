using System.Windows;
using Mirara.Core;

namespace Mirara.Desktop;

/// <summary>
/// The desktop's start: one App, whose first window is the main window.
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main() => new App().Run(new MainWindow());
}
