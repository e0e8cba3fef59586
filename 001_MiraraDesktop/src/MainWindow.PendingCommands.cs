/*
 * Builds the grid that lists the files of a pending changelist, with a context menu, and fills it
 * from the workspace rows. PendingGridFor creates the grid, its columns and its menu commands, and
 * those commands act on the rows selected in the staged list. RebuildPending sets staged's rows
 * from the selected path set and the chosen changelist, then refreshes command state once. The
 * rebuildingPending flag keeps selection events from refreshing it again while the rows are
 * rebuilt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Mirara.Core;

namespace Mirara.Desktop;

public partial class MainWindow
{
    // The state this grid form reads: the pending paths it selects, the changelist selected in
    // the pending list or the directory, and the workspace rows.
    ContextMenu? pendingMenu;
    /// <summary>
    /// Ordinal comparison, so paths that differ only in letter case are distinct entries.
    /// </summary>
    readonly HashSet<string> selected = new(StringComparer.Ordinal);
    Changelist? change => pending.SelectedItem as Changelist;
    Changelist? selectableChange => directorySelectedChange;
    string selectedRepo => Repo;
    IEnumerable<LocalFile> Files => rows;
    IEnumerable<LocalFile> Filter(Changelist change) => rows.Where(MatchesTreeFilter);
    static DataGridTextColumn TextColumn(string header, string binding, double width) => new() { Header = header, Binding = new Binding(binding), Width = width };
    /// <summary>
    /// A binding with Source set and no path shows Repo itself, read when the column is made, so
    /// every row shows the same name.
    /// </summary>
    DataGridTextColumn RepositoryColumn(double width) => new() { Header = "Repository", Binding = new Binding { Source = Repo }, Width = width };
    /// <summary>
    /// Shows which repository the rows belong to while no repository is selected.
    /// </summary>
    void RepositoryScope(DataGrid grid) => grid.Columns.Add(RepositoryColumn(110));
    /// <summary>
    /// Adds a plain click item with no command, so unlike the items from Menu it stays enabled;
    /// grid.ContextMenu must already be set.
    /// </summary>
    void Pending(DataGrid grid, string title, string help, RoutedEventHandler click)
    {
        var item = new MenuItem { Header = title, ToolTip = help };
        item.Click += click;
        grid.ContextMenu.Items.Add(item);
    }
    async Task MovePendingToDefault(string[] paths)
    {
        // Expects exactly one default changelist. The refresh in finally runs whether or not the
        // move throws, and any exception still propagates after it.
        try { await Local().MovePending(api!, Change(), workspaceChanges.Single(c => c.Default), paths); }
        finally { await Refresh(); }
    }
    DataGrid PendingGridFor(Changelist change)
    {
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow, HeadersVisibility = DataGridHeadersVisibility.Column, FrozenColumnCount = 1, Background = Brushes.White };
        if (string.IsNullOrEmpty(selectedRepo))
            RepositoryScope(grid);
        grid.PreviewMouseRightButtonDown += (_, e) =>
        {
            var row = TreeAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            // Right-clicking a row outside the current selection selects just that row, so the
            // menu acts on it. Right-clicking inside a multi-row selection keeps that selection.
            if (row?.Item is PendingFileRow item && !staged.SelectedItems.Contains(item))
            {
                staged.UnselectAll();
                staged.SelectedItem = item;
            }
        };
        var menu = new ContextMenu { Padding = new(4), SnapsToDevicePixels = true, UseLayoutRounding = true };
        pendingMenu = menu;
        grid.ContextMenu = menu;
        MenuItem Menu(string title, string help, Func<Task> action, Func<bool>? can = null)
        {
            var item = new MenuItem { Header = title, ToolTip = help };
            ToolTipService.SetShowOnDisabled(item, true);
            if (ActionIcon(title) is { } icon)
                item.Icon = DrawIcon(icon, 14);
            // Without a custom test, an item is enabled only while Writer is true, local is set,
            // the selected changelist's status is pending, and at least one staged row is
            // selected.
            item.Command = new PendingCommand(this, action, () => can?.Invoke() ?? (Writer && local != null && pending.SelectedItem is Changelist { Status: "pending" } && staged.SelectedItems.Count > 0));
            menu.Items.Add(item);
            return item;
        }
        Menu("Remove from changelist", "Return selected files to the default changelist; workspace contents stay unchanged.", () => MovePendingToDefault(PendingSelection()));
        Menu("Revert selected", "Discard local workspace changes for the selected pending files and leave the changelist.", () => RevertPending(false));
        Menu("Revert unchanged", "Discard only selected files whose bytes still match their base revision.", () => RevertPending(true));
        Menu("Copy paths", "Copy the selected pending file paths to the clipboard.", () => { Clipboard.SetText(string.Join(Environment.NewLine, PendingSelection())); return Task.CompletedTask; }, () => staged.SelectedItems.Count > 0);
        Pending(grid, "Select All", "Select both the whole changelist and all files inside it.", (_, _) => { staged.UnselectAll(); RefreshCommands(); status.Text = "Whole changelist selected. Submit will review every file."; });
        grid.SelectionChanged += (_, _) => { if (!rebuildingPending) RefreshCommands(); };
        // The PropertyChanged trigger writes the tick to the row at once, rather than when the row
        // edit is committed.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Select", Binding = new Binding(nameof(PendingFileRow.Selected)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 60 });
        grid.Columns.Add(TextColumn("Workspace", "Presence", 72)); grid.Columns.Add(TextColumn("Name", "Presence", 155)); grid.Columns.Add(TextColumn("ChecksumSort", "Checksum", 108)); grid.Columns.Add(RepositoryColumn(82)); grid.Columns.Add(TextColumn("Path", "Path", 420));
        return grid;
    }
    void RebuildPending()
    {
        if (staged == null) return;
        rebuildingPending = true;
        try
        {
            var selected = this.selected;
            // When nothing is selected, the field set itself is seeded with the paths checked out
            // by you and pending in the current changelist, so the seed stays for later rebuilds.
            if (selected.Count == 0) selected.UnionWith(Files.Where(f => f.Checkout == "Checked out by you" && f.Pending == (selectableChange ?? this.change)?.Id).Select(f => f.Path));
            var change = selectableChange ?? this.change;
            // ToDictionary throws if two workspace rows share a path.
            var byPath = Files.ToDictionary(f => f.Path);
            // Rows are files checked out by you that are unassigned or in this changelist, kept
            // only if their path is selected. The action comes from the changelist's entry, else
            // edit. For example, an unassigned a.txt in the selection appears with action edit.
            staged.ItemsSource = change == null ? [] : Filter(change).Where(f => f.Checkout == "Checked out by you" && (f.Pending == "" || f.Pending == change?.Id)).Select(f => new PendingFileRow(f.Path, change.Files.GetValueOrDefault(f.Path)?.Action ?? "edit", f.State, null)).Select(f => f with { File = byPath.GetValueOrDefault(f.Path) }).Where(f => selected.Contains(f.Path)).ToArray();
            RefreshCommands();
        }
        finally { rebuildingPending = false; }
    }
}
