/*
 * Builds two workspace UI pieces. One wires a workspace DataGrid so that double-click, Enter and a
 * context menu pass a row's name to edit or activate callbacks. The other is a panel for editing
 * mapping rules that pair depot expressions with local paths. The editor keeps one
 * ObservableCollection of rows, shared by the grid, the toolbar buttons and a repository tree
 * whose menus append rows. Depot contents load from the API on first expand, and Rules, SetView
 * and ReadView convert between rows and WorkspaceView rule objects.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Mirara.Core;

namespace Mirara.Desktop;

public static partial class WorkspaceListInteraction
{
    /// <summary>
    /// name maps a row item to a workspace name, and a null name suppresses the action. available
    /// blocks every action only when it exists and returns false; when it is null, null?.Invoke()
    /// == false is false, so everything is allowed.
    /// </summary>
    public static void Attach(DataGrid grid, Func<object, string?> name, Action<string> edit, Action<string> activate, Func<bool>? available = null)
    {
        grid.ToolTip = "Double-click or press Enter to edit workspace settings. Use Switch workspace to activate it.";
        // Only clicks that start inside a DataGridRow edit, so double-clicks on headers or empty
        // space do nothing; Handled stops the event from going further.
        grid.MouseDoubleClick += (_, e) => { if (available?.Invoke() == false) return;
            if (MainWindow.TreeAncestor<DataGridRow>(e.OriginalSource as DependencyObject) is { } row && name(row.Item) is { } n) { e.Handled = true; edit(n); } };
        // This runs in the preview stage so it handles Enter before the grid's own Enter handling
        // does; it acts only when exactly one row is selected.
        grid.PreviewKeyDown += (_, e) => { if (e.Key != Key.Return || available?.Invoke() == false || grid.SelectedItems.Count != 1 || name(grid.SelectedItem) is not { } n) return; e.Handled = true; edit(n); };
        // Right-click selects the row under the pointer unless it is already selected, so an
        // existing multi-selection is kept; the menu items are then disabled because more than one
        // row is selected.
        grid.PreviewMouseRightButtonDown += (_, e) => { if (MainWindow.TreeAncestor<DataGridRow>(e.OriginalSource as DependencyObject) is { } row) { if (!row.IsSelected) grid.SelectedItem = row.Item; row.Focus(); } };
        var menu = new ContextMenu(); var editItem = new MenuItem { Header = "Edit workspace…", ToolTip = "Edit this workspace without switching away from the current one." }; var switchItem = new MenuItem { Header = "Switch workspace", ToolTip = "Activate this workspace and its repository and local folder." };
        // Availability is checked again at click time, since it may change between opening the
        // menu and clicking.
        editItem.Click += (_, _) => { if (available?.Invoke() != false && name(grid.SelectedItem) is { } n) edit(n); };
        switchItem.Click += (_, _) => { if (available?.Invoke() != false && name(grid.SelectedItem) is { } n) activate(n); };
        // Enabled state is recomputed on every opening so it follows the current availability and
        // selection.
        menu.Opened += (_, _) => { var enabled = available?.Invoke() != false && grid.SelectedItems.Count == 1; editItem.IsEnabled = enabled; switchItem.IsEnabled = enabled; };
        menu.Items.Add(editItem); menu.Items.Add(switchItem); grid.ContextMenu = menu;
    }
}

/// <summary>
/// A mutable row that the grid binds to. Action holds the literal "Include" or "Exclude", which
/// other code compares as strings.
/// </summary>
public sealed class MappingRow
{
    public string Action { get; set; } = "Include";
    public string Depot { get; set; } = "";
    public string Client { get; set; } = "";
}

public sealed class WorkspaceMappingEditor : DockPanel
{
    private readonly DataGrid grid;
    /// <summary>
    /// The single store of rules: the toolbar, the tree menus, SetView and the grid's own add and
    /// delete all change this collection.
    /// </summary>
    private readonly ObservableCollection<MappingRow> rows = new();

    /// <summary>
    /// initial names the repository for the starting rule and RepositoryName. Without api, tree
    /// nodes get no children and only offer their root menu.
    /// </summary>
    public WorkspaceMappingEditor(IEnumerable<Repository> repositories, string initial, Api? api = null)
    {
        Margin = new Thickness(0, 8, 0, 8);
        LastChildFill = true;
        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // The first repository is preselected; with no repositories nothing is selected and the
        // Include and Exclude buttons add nothing.
        var depot = new ComboBox { ItemsSource = repositories.ToArray(), DisplayMemberPath = nameof(Repository.Name), MinWidth = 180, SelectedIndex = 0 };
        tools.Children.Add(depot);
        // Adds a whole-depot rule, e.g. repository Game gives //Game/... mapped to Game/.... The
        // closure uses grid, which is assigned further down, before any click can happen.
        Button Small(string label, bool exclude) { var b = new Button { Content = label, Margin = new Thickness(6, 0, 0, 0) }; b.Click += (_, _) => { if (depot.SelectedItem is Repository r) { var row = new MappingRow { Action = exclude ? "Exclude" : "Include", Depot = "//" + r.Name + "/...", Client = r.Name + "/..." }; rows.Add(row); grid.SelectedItem = row; grid.ScrollIntoView(row); } }; tools.Children.Add(b); return b; }
        Small("Include depot", false); Small("Exclude depot", true);
        var remove = new Button { Content = "Remove", Margin = new Thickness(6, 0, 0, 0) }; remove.Click += (_, _) => { if (grid.SelectedItem is MappingRow row) rows.Remove(row); }; tools.Children.Add(remove);
        // The bounds check makes Up on the first row and Down on the last row do nothing.
        void Move(string label, int offset) { var b = new Button { Content = label, Margin = new Thickness(6, 0, 0, 0) }; b.Click += (_, _) => { if (grid.SelectedItem is MappingRow row) { var i = rows.IndexOf(row); if (i + offset >= 0 && i + offset < rows.Count) rows.Move(i, i + offset); } }; tools.Children.Add(b); }
        Move("Up", -1); Move("Down", 1);
        DockPanel.SetDock(tools, Dock.Top); Children.Add(tools);
        var help = new TextBlock { Text = "Rules run from top to bottom; the last matching rule wins. Use ... for a tree, * for names or extensions (for example *.uasset), or enter an exact file. Local paths are relative to the workspace root.", TextWrapping = TextWrapping.Wrap, Foreground = Theme.Muted, Margin = new Thickness(0, 5, 0, 0) };
        DockPanel.SetDock(help, Dock.Bottom); Children.Add(help);
        // CanUserAddRows shows a blank placeholder row; rows made from it start with MappingRow
        // defaults (Include, empty paths).
        grid = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, GridLinesVisibility = DataGridGridLinesVisibility.None, CanUserAddRows = true, CanUserDeleteRows = true, HeadersVisibility = DataGridHeadersVisibility.Column, MinHeight = 160, Height = 200, SelectionMode = DataGridSelectionMode.Single };
        grid.Columns.Add(new DataGridComboBoxColumn { Header = "Rule", ItemsSource = new[] { "Include", "Exclude" }, SelectedItemBinding = new Binding(nameof(MappingRow.Action)), Width = 85 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Depot / file expression", Binding = new Binding(nameof(MappingRow.Depot)), MinWidth = 200, Width = 300 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Local path expression", Binding = new Binding(nameof(MappingRow.Client)), MinWidth = 180, Width = 280 });
        // Reserves 105 pixels for the Rule column and grid edges, with a floor of 380, then splits
        // the rest 52/48. Example: width 705 gives usable 600, so 312 and 288.
        grid.SizeChanged += (_, _) => { var usable = Math.Max(380, grid.ActualWidth - 105); grid.Columns[1].Width = usable * .52; grid.Columns[2].Width = usable * .48; };
        var layout = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(210) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        var tree = new TreeView { Margin = new Thickness(0, 0, 8, 0), Height = 200 };
        layout.Children.Add(tree); Grid.SetColumn(grid, 1); layout.Children.Add(grid);
        Children.Add(layout);
        // Scans bottom-up so the last matching rule wins, and only considers Include rules ending
        // in ... on both sides. Example: with //Game/... to Game/..., the path //Game/Content/...
        // becomes Game/Content/.... With no match, leading slashes are stripped.
        string Convert(string depotPath)
        {
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                var r = rows[i];
                if (r.Action == "Include" && r.Depot.EndsWith("...") && r.Client.EndsWith("...") && depotPath.StartsWith(r.Depot[..^3], StringComparison.Ordinal))
                    return r.Client[..^3] + depotPath[r.Depot[..^3].Length..];
            }
            return depotPath.TrimStart('/');
        }
        void MenuFor(TreeViewItem item, string path, bool folder)
        {
            var menu = new ContextMenu();
            void Item(string label, string expression, bool exclude)
            {
                var m = new MenuItem { Header = label }; m.Click += (_, _) => { var row = new MappingRow { Action = exclude ? "Exclude" : "Include", Depot = expression, Client = Convert(expression) }; rows.Add(row); grid.SelectedItem = row; grid.ScrollIntoView(row); };
                menu.Items.Add(m);
            }
            Item(folder ? "Include tree" : "Include file", path + (folder ? "/..." : ""), false);
            Item(folder ? "Exclude tree" : "Exclude file", path + (folder ? "/..." : ""), true);
            if (folder)
            {
                Item("Include files in this folder", path + "/*", false); Item("Exclude files in this folder", path + "/*", true); Item("Custom expression…", path + "/*.extension", false);
            }
            item.ContextMenu = menu;
        }
        foreach (var repository in repositories)
        {
            var node = new TreeViewItem { Header = repository.Name }; tree.Items.Add(node); MenuFor(node, "//" + repository.Name, true);
            // The placeholder child makes the expander arrow show before anything is loaded.
            if (api != null) { node.Items.Add(new TreeViewItem { Header = "Loading…" }); bool loaded = false;
                // Expanded bubbles up from child items, so the OriginalSource check ignores their
                // expansions. loaded is set before the await, so expanding again during the fetch
                // does not start a second one.
                node.Expanded += async (_, e) => { if (!ReferenceEquals(e.OriginalSource, node) || loaded) return; loaded = true;
                    // The placeholder is cleared only after the fetch succeeds. On failure, loaded
                    // is reset so the next expand retries, and an error node shows the message as
                    // its tooltip.
                    try { var files = await api.Get<RemoteFile[]>("v1/files" + Api.Query(("repo", repository.Name))); node.Items.Clear(); var folders = new Dictionary<string, TreeViewItem>();
                        foreach (var file in files.Where(f => !f.Deleted).OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)) { var parts = file.Path.Split('/'); var parent = node; string accumulated = "";
                            // Each path is split into segments; every segment but the last is a
                            // folder, kept in folders by its accumulated path so later files reuse
                            // it. Example: Content/Maps/a.umap creates or reuses Content and
                            // Content/Maps, then adds a.umap.
                            for (int i = 0; i < parts.Length; i++) { accumulated += (i == 0 ? "" : "/") + parts[i]; bool isFolder = i < parts.Length - 1; if (isFolder && folders.TryGetValue(accumulated, out var existingFolder)) { parent = existingFolder; continue; }
                                var next = new TreeViewItem { Header = parts[i] }; parent.Items.Add(next); MenuFor(next, "//" + repository.Name + "/" + accumulated, isFolder); if (isFolder) folders[accumulated] = next; parent = next;
                            } }
                    } catch (Exception ex) { loaded = false; node.Items.Clear(); node.Items.Add(new TreeViewItem { Header = "Could not load depot", ToolTip = ex.Message }); } };
            }
        }
        // The default rule maps the whole initial repository to the workspace root.
        rows.Add(new MappingRow { Depot = "//" + initial + "/...", Client = "..." });
        RepositoryName = initial;
    }

    /// <summary>The repository the rules were made for.</summary>
    public string RepositoryName { get; set; }

    /// <summary>Whether a stream workspace downloads progressively instead of in full.</summary>
    public bool Progressive { get; set; }

    /// <summary>The rules in grid order, with any edit in progress committed first.</summary>
    public WorkspaceMappingRule[] Rules
    {
        get
        {
            // Reading Rules ends any edit in progress. Both sides are trimmed, and only the exact
            // text "Exclude" marks an exclusion.
            grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true);
            return rows.Select(r => new WorkspaceMappingRule(r.Depot.Trim(), r.Client.Trim(), r.Action == "Exclude")).ToArray();
        }
    }

    /// <summary>The rules in view syntax, one per line: "-" marks an exclusion, then depot and local path.</summary>
    public string ViewSource => string.Join("\n", Rules.Select(r => (r.Exclude ? "-" : "") + r.Depot + " " + r.Client));

    /// <summary>Shows a view's rules; the repository becomes the view's stream or its first included depot.</summary>
    public void SetView(WorkspaceView view)
    {
        rows.Clear();
        foreach (var rule in view.Rules) rows.Add(new MappingRow { Action = rule.Exclude ? "Exclude" : "Include", Depot = rule.Depot, Client = rule.Client });
        // Outside stream mode, the name comes from the first Include depot: the leading // is
        // dropped and the first segment is kept, e.g. //Game/Content/... gives Game. With no
        // Include rule, the previous name stays. Progressive is not changed here.
        RepositoryName = view.Mode == "stream" ? view.Stream : view.Rules.FirstOrDefault(r => !r.Exclude)?.Depot[2..].Split('/')[0] ?? RepositoryName;
    }

    /// <summary>
    /// Always produces a classic view with an empty stream, and throws InvalidOperationException
    /// with the view's validation message instead of returning an invalid view.
    /// </summary>
    public WorkspaceView ReadView()
    {
        // Commit the cell and then the row so that an edit still in progress reaches its
        // MappingRow before the rules are read; Rules does both. The view's own rule rejects a view
        // without an Include rule and any rule that is not //depot/path beside a relative path.
        var view = new WorkspaceView("classic", "", Rules);
        return view.ValidationError is { } error ? throw new InvalidOperationException(error) : view;
    }
}
