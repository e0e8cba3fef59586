/*
 * Routes double-click, Enter and a right-click menu on an account grid to the caller's edit
 * callback, and optionally to a reset callback. Every path checks the ready predicate at the
 * moment it acts, so the host can block actions while busy. Right-click first selects the row
 * under the pointer, and the menu items then act on SelectedItem.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Mirara.Desktop;

/// <summary>
/// Shared account-list interactions; callers decide whether the selected account may be changed.
/// </summary>
public static class AccountListInteraction
{
    public static void Attach(DataGrid grid, Action<Core.Account> edit, Func<bool> ready,
        Action<Core.Account>? reset = null, Func<Core.Account, bool>? canReset = null)
    {
        grid.ToolTip = "Double-click or press Enter to edit this account.";
        grid.MouseDoubleClick += (_, e) =>
        {
            // The row is found from the clicked element, not from SelectedItem, so double-clicking
            // a header or empty space does nothing.
            if (!ready() || ItemFrom(e.OriginalSource as DependencyObject)?.Item is not Core.Account account)
                return;
            e.Handled = true;
            edit(account);
        };
        grid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || !ready() || grid.SelectedItem is not Core.Account account)
                return;
            e.Handled = true;
            edit(account);
        };
        grid.PreviewMouseRightButtonDown += (_, e) =>
        {
            if (ItemFrom(e.OriginalSource as DependencyObject) is { } row)
            {
                grid.SelectedItem = row.Item;
                row.Focus();
            }
            else
            {
                // Right-clicking outside any row clears the selection, so both menu items open
                // disabled.
                grid.SelectedItem = null;
            }
        };

        var menu = new ContextMenu();
        var edit_item = new MenuItem { Header = "Edit account…", ToolTip = grid.ToolTip };
        menu.Items.Add(edit_item);

        // Reset is offered only when the host provides recovery support.
        if (reset != null)
        {
            var recover = new MenuItem { Header = "Reset password…",
                ToolTip = "Verify your Super password to reset this account and revoke its sessions." };
            menu.Items.Add(recover);
            // Enabled state is computed each time the menu opens, and Click checks again because
            // readiness can change in between; a missing canReset counts as allowed.
            menu.Opened += (_, _) => recover.IsEnabled = ready() && grid.SelectedItem is Core.Account account
                && (canReset?.Invoke(account) ?? true);
            recover.Click += (_, _) =>
            {
                if (ready() && grid.SelectedItem is Core.Account account && (canReset?.Invoke(account) ?? true))
                    reset(account);
            };
        }

        menu.Opened += (_, _) => edit_item.IsEnabled = ready() && grid.SelectedItem is Core.Account;
        edit_item.Click += (_, _) => { if (ready() && grid.SelectedItem is Core.Account account) edit(account); };
        grid.ContextMenu = menu;
    }

    /// <summary>
    /// Walks up from the hit element to its DataGridRow, or returns null if there is none. Visuals
    /// use the visual parent and other nodes the logical parent, since content elements such as
    /// text runs have no visual parent.
    /// </summary>
    internal static DataGridRow? ItemFrom(DependencyObject? node)
    {
        while (node != null && node is not DataGridRow)
            node = node is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        return node as DataGridRow;
    }
}
