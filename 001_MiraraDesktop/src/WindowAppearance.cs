using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Mirara.Desktop;

/// <summary>Gives each window's title bar the colours of the current theme.</summary>
static class WindowAppearance
{
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    public static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        // Attribute 20 (DWMWA_USE_IMMERSIVE_DARK_MODE) asks for a dark title bar while the theme is dark.
        var background = Theme.Background.Color;
        var dark = background.R + background.G + background.B < 384 ? 1 : 0;
        DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
    }

    public static void Refresh()
    {
        if (Application.Current is { } application) foreach (Window window in application.Windows) Apply(window);
    }
}
