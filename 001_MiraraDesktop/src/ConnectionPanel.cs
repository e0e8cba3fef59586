using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Mirara.Core;

namespace Mirara.Desktop;

/// <summary>
/// Shows a connection panel while its owner window is disabled; the owner's
/// enabled state is restored when the panel closes.
/// </summary>
internal static class ConnectionPanel
{
    internal static void Show(Window owner, Window panel, Action<Window>? present = null)
    {
        // Captured so an owner that was already disabled stays disabled after the panel closes.
        var was_enabled = owner.IsEnabled;
        EventHandler restore = (_, _) => owner.IsEnabled = was_enabled;
        panel.Closed += restore;
        owner.IsEnabled = false;
        try
        {
            if (present == null)
                panel.Show();
            else
                present(panel);
        }
        catch
        {
            panel.Closed -= restore;
            owner.IsEnabled = was_enabled;
            throw;
        }
    }
}
