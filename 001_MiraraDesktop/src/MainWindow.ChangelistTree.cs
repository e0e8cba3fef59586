/*
 * Builds the pending-changelist tree and lets files be dragged between changelists.
 * RenderChangelistTree rebuilds one container per pending changelist from `pending.Items`, each
 * holding an inline file grid and its shelves. It wires ConfigureChangeDrag onto each grid and
 * ConfigureChangeDrop onto each container. A drag carries a PendingDrag; ChangeDrop checks it
 * against the target, and MoveDraggedFiles performs the move and refreshes. The
 * `buildingChangeTree` flag is shared state that stops rebuilds from nesting, and
 * ChangeContainerTemplate supplies each container's look.
 */
using Mirara.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window {
	/// <summary>
	/// The `start` local is captured by all three handlers; it holds the press point only while a
	/// press that began on a file row can still turn into a drag.
	/// </summary>
	private void ConfigureChangeDrag(System.Windows.Controls.DataGrid files, Changelist source) {
		Point? start = null;
		files.PreviewMouseLeftButtonDown += (_, e) => {
			// Presses on headers, empty space or non-file rows clear `start`, so moving the mouse
			// afterwards never starts a drag.
			if (TreeAncestor<System.Windows.Controls.DataGridRow>(e.OriginalSource as DependencyObject)?.Item is not PendingFileRow) {
				start = null; return;
			}
			start = e.GetPosition(files);
			// With no modifier held, pressing a row that is already part of a multi-row selection
			// is swallowed, so the DataGrid does not collapse the selection to that row and the
			// whole selection can be dragged.
			if (Keyboard.Modifiers == ModifierKeys.None && files.SelectedItems.Count > 1 && files.SelectedItems.Contains(TreeAncestor<System.Windows.Controls.DataGridRow>(e.OriginalSource as DependencyObject)?.Item)) {
				e.Handled = true; files.Focus();
			}
		};
		files.PreviewMouseLeftButtonUp += (_, _) => start = null;
		files.PreviewMouseMove += (_, e) => {
			// Dragging is refused while an operation runs, without write access, or when there is
			// no local workspace.
			if (start is not { } origin || e.LeftButton != MouseButtonState.Pressed || busy || !Writer || local is null) return;
			var current = e.GetPosition(files);
			// The pointer must pass the system drag threshold on at least one axis; smaller jitter
			// keeps the press as a plain click.
			if (Math.Abs(current.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance &&
				Math.Abs(current.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
			// Clearing `start` here means one press can start at most one drag.
			start = null;
			var paths = files.SelectedItems.Cast<PendingFileRow>().Select(f => f.Path).ToArray();
			if (paths.Length == 0) return;
			draggingPending = true;
			// DoDragDrop runs a modal loop until the drop completes or is cancelled, so
			// `draggingPending` is true for exactly that span. The `finally` resets it and
			// refreshes command states even if the drop throws.
			try { DragDrop.DoDragDrop(files, new DataObject(typeof(PendingDrag), new PendingDrag(this, WorkspaceName, source.Id, paths)), DragDropEffects.Move); }
			finally { draggingPending = false; RefreshCommands(); }
		};
	}

	/// <summary>
	/// Returns the drag only if every check passes, else null. It must come from this window, share
	/// the current workspace with the target, and the target must be pending and differ from the
	/// source. Example: dropping a drag from changelist "5" back onto "5" yields null, so DragOver
	/// shows no-drop.
	/// </summary>
	private PendingDrag? ChangeDrop(IDataObject data, Changelist target)
		=> busy || !Writer || local is null || !data.GetDataPresent(typeof(PendingDrag)) ? null
		   : data.GetData(typeof(PendingDrag)) is PendingDrag drag &&
			 ReferenceEquals(drag.Owner, this) && drag.Workspace == WorkspaceName && target.Workspace == WorkspaceName &&
			 target.Status == "pending" && drag.Source != target.Id && drag.Paths.Length > 0 ? drag : null;

	/// <summary>
	/// True when the nearest enclosing TreeViewItem's string tag begins with "shelf:", which marks
	/// a point over a shelf node rather than the changelist itself.
	/// </summary>
	private static bool OnShelf(DependencyObject origin) => TreeAncestor<TreeViewItem>(origin)?.Tag is string tag && tag.StartsWith("shelf:", StringComparison.Ordinal);

	private void ConfigureChangeDrop(TreeViewItem root, Changelist target) {
		root.AllowDrop = true;
		// Marking DragOver handled keeps enclosing tree items from replacing this effect; Move is
		// offered only off shelves and for a drag ChangeDrop accepts.
		root.DragOver += (_, e) => { e.Effects = !OnShelf(e.OriginalSource as DependencyObject) && ChangeDrop(e.Data, target) is not null ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
		root.Drop += async (_, e) => {
			// The same checks are repeated at drop time, because state such as `busy` can change
			// between DragOver and Drop.
			var drag = !OnShelf(e.OriginalSource as DependencyObject) ? ChangeDrop(e.Data, target) : null; e.Handled = true;
			if (drag is not null) await Run(() => MoveDraggedFiles(drag.Source, target.Id, drag.Paths), "Move files to changelist");
		};
	}

	/// <summary>
	/// Re-reads the workspace's changelists from the server instead of trusting the ids captured
	/// when the drag started.
	/// </summary>
	private async Task MoveDraggedFiles(string sourceId, string targetId, string[] paths) {
		RequireWriter();
		if (sourceId == targetId || paths.Length == 0) throw new InvalidOperationException("Choose another pending changelist.");
		var open = await api.Changes(WorkspaceName);
		// Single throws unless exactly one pending changelist has each id, so a source or target
		// that was submitted or removed after the drag began makes the move fail.
		var source = open.Single(c => c.Id == sourceId && c.Status == "pending");
		var target = open.Single(c => c.Id == targetId && c.Status == "pending");
		LogPaths($"change move --from {ChangeLogArgument(source)} --to {ChangeLogArgument(target)}", paths);
		// The move runs on a worker thread so the window stays responsive. Refresh sits in
		// `finally`, so the tree reloads even when the move fails.
		try { await Task.Run(() => Local().MovePending(api, source, target, paths)); }
		finally { await Refresh(); }
		// These steps and the status message run only after a successful move, selecting the
		// target so the moved files stay in view.
		SelectPending(target.Id); selectedChangeForDelete = null; RefreshCommands();
		status.Text = $"Moved {paths.Length} files to ‘{target.Description}’.";
	}

	/// <summary>
	/// Rebuilds the whole tree from scratch while preserving expansion, the selected changelist and
	/// selected files. The flag check makes nested calls return at once, and the `finally` always
	/// clears the flag and repaints selection even if building throws.
	/// </summary>
	private void RenderChangelistTree() {
		if (buildingChangeTree) return;
		buildingChangeTree = true;
		try {
			var expanded = changelistTree.Items.OfType<TreeViewItem>()
				.Where(i => i.IsExpanded)
				.Select(i => i.Tag as string)
				.ToHashSet();
			// Despite its name, this collects every container shown before the rebuild, expanded
			// or not.
			var displayedExpanded = changelistTree.Items.OfType<TreeViewItem>()
				.Select(i => i.Tag as string)
				.ToHashSet();
			var selectedPaths = PendingSelection().ToHashSet();
			var selectedId = (pending.SelectedItem as Changelist)?.Id;
			var remoteByPath = remote.ToDictionary(f => f.Path, StringComparer.Ordinal);
			var localByPath = rows.ToDictionary(f => f.Path, StringComparer.Ordinal);
			changelistTree.Items.Clear();
			foreach (var change in SortedChanges(pending.Items.Cast<Changelist>())) {
				// The IsExpanded rule opens changelists that were not on screen before and keeps
				// the previous state for the rest. Example: "7" shown collapsed stays collapsed,
				// while a new "9" opens.
				var root = new TreeViewItem {
					Header = ChangeMetadataRow(change),
					Tag = change.Id,
					IsExpanded = !displayedExpanded.Contains(change.Id) || expanded.Contains(change.Id),
					ToolTip = ChangeDetails(change)
				};
				// Width is at least 300. Example: a metadata row width of 250 gives 300, while 400
				// gives 428.
				root.Width = Math.Max(300, ChangeRowWidth() + 28); root.Template = ChangeContainerTemplate();
				root.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; root.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
				// Any press in the container, outside its file grid, selects this changelist and records it in
				// selectedPendingHeader, so the selection is restored after the next rebuild.
				root.Selected += (_, _) => SelectPending(change.Id); root.PreviewMouseLeftButtonDown += (s, e) => { if (TreeAncestor<System.Windows.Controls.DataGrid>(e.OriginalSource as DependencyObject) is not null) return; selectedPendingHeader = change.Id; if (ReferenceEquals(s, e.OriginalSource) || e.OriginalSource is not System.Windows.Controls.Image) e.Handled = true; root.IsSelected = true; root.Focus(); };
				// The press handler above leaves presses on Image elements unhandled so they still
				// reach the image; focus, including its explicit Focus call, also selects the
				// changelist.
				root.GotKeyboardFocus += (_, _) => SelectPending(change.Id);
				// Rows are keyed by path, so a duplicate path in the changelist's files would make
				// ToDictionary throw.
				var files = change.Files.Values.Select(ChangeFileRow).ToDictionary(f => f.Path);
				// The default changelist also lists files checked out by the user that belong to
				// no changelist, shown as "edit". Assigning through the indexer lets such a row
				// replace an entry with the same path.
				if (change.Default) foreach (var local in rows.Where(f => f.Checkout == "Checked out by you" && f.Pending == "")) files[local.Path] = new PendingFileRow(local.Path, "edit", local.State, local);
				if (files.Count > 0) {
					var grid = Table();
					grid.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.None;
					grid.BorderThickness = new Thickness(0);
					ActionColumn(grid, "Action", 90);
					Column(grid, "File", nameof(PendingFileRow.Path));
					Column(grid, "State", nameof(PendingFileRow.State), 110);
					// Only the first InlinePendingLimit files by path are shown inline; the button
					// added below opens the full list.
					grid.ItemsSource = files.Values.OrderBy(f => f.Path).Take(InlinePendingLimit).ToArray();
					grid.MinWidth = 300;
					// Keep the table's final width below the tree's visible width.
					// Otherwise WPF treats the horizontal scroller as infinitely wide
					// and DataGrid's star column expands its viewport to thousands of px.
					if (changelistTree.ActualWidth > 0) grid.Width = Math.Max(300, changelistTree.ActualWidth - 50);
					// Height fits the shown rows at 24 px each plus 2 for borders. Example: 3
					// files give 74 px when the limit is at least 3.
					grid.Height = Math.Min(InlinePendingLimit, files.Count) * 24 + 2;
					// Disabling the grid's own scroll bar works because the height already fits
					// every shown row.
					grid.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
					StylePendingSelection(grid);
					// Copy this display's selection to its replacement DataGrid. It only
					// touches files already visible here, so it is safe for large lists.
					if (change.Id == selectedId)
						foreach (var row in grid.Items.Cast<PendingFileRow>().Where(f => selectedPaths.Contains(f.Path))) grid.SelectedItems.Add(row);
					// Each container has its own grid, so a selection change is reported together
					// with the changelist it belongs to.
					grid.SelectionChanged += (_, _) => ActivatePendingFiles(change, grid);
					var fileMenu = new ContextMenu();
					fileMenu.Items.Add(MenuAction("Submit…", Submit));
					fileMenu.Items.Add(MenuAction("Revert…", () => RevertPending(false), "", WorkspaceCommand.Change));
					fileMenu.Items.Add(MenuAction("Revert and delete local files…", () => RevertPending(true), "", WorkspaceCommand.Change));
					fileMenu.Items.Add(MenuAction("Move to changelist…", MovePending, "", WorkspaceCommand.Change));
					fileMenu.Items.Add(MenuAction("Shelve…", ShelvePending, "", WorkspaceCommand.Change));
					RefreshPendingMenuOnOpen(fileMenu);
					grid.ContextMenu = fileMenu;
					// Right-clicking a row outside the current selection makes it the only
					// selected row first, so the menu acts on the clicked file. Right-clicking
					// inside a selection keeps it intact.
					grid.PreviewMouseRightButtonDown += (_, e) => {
						if (TreeAncestor<System.Windows.Controls.DataGridRow>(e.OriginalSource as DependencyObject)?.Item is PendingFileRow clickedFile &&
						    grid.SelectedItems.OfType<PendingFileRow>().All(selectedFile => selectedFile.Path != clickedFile.Path)) {
							grid.SelectedItems.Clear(); grid.SelectedItems.Add(clickedFile); grid.Focus(); e.Handled = true;
						}
					};
					// Releasing on a file row makes this the active changelist, which the grid
					// handles itself and the container's press handler skips.
					grid.PreviewMouseLeftButtonUp += (_, e) => { if (TreeAncestor<System.Windows.Controls.DataGridRow>(e.OriginalSource as DependencyObject)?.Item is PendingFileRow) SelectPending(change.Id); };
					ConfigureChangeDrag(grid, change);
					grid.PreviewMouseRightButtonDown += (_, e) => { if (TreeAncestor<System.Windows.Controls.DataGridRow>(e.OriginalSource as DependencyObject)?.Item is PendingFileRow f) change.Files.TryGetValue(f.Path, out var _); };
					root.Items.Add(grid);
					// The button appears only when files were cut off by the inline limit, and
					// reports the full count.
					if (files.Count > InlinePendingLimit) { var all = new Button { Content = $"View all {files.Count} files…", HorizontalAlignment = System.Windows.HorizontalAlignment.Left }; all.Click += (_, _) => ViewChangelist(change); root.Items.Add(all); }
				}
				// Shelves of this changelist are listed after its files inside the same container.
				foreach (var shelf in workspaceShelves.Where(s => s.ChangeId == change.Id)) root.Items.Add(ShelfNode(shelf));
				ConfigureChangeDrop(root, change);
				root.ContextMenu = new ContextMenu();
				root.ContextMenu.Items.Add(MenuAction("New changelist…", NewChange));
				RefreshPendingMenuOnOpen(root.ContextMenu);
				root.ContextMenu.Items.Add(MenuAction("Submit changelist…", Submit));
				root.ContextMenu.Items.Add(ChangeAction("Revert changelist…", () => RevertChange(change, false), false));
				root.ContextMenu.Items.Add(MenuAction("Edit description…", EditDescription));
				root.ContextMenu.Items.Add(MenuAction("Browse all changelists…", BrowseChanges));
				root.ContextMenu.Items.Add(MenuAction("Delete changelist…", CancelChange));
				root.ContextMenu.Items.Add(MenuAction("Shelve files…", ShelvePending, "", WorkspaceCommand.Change));
				// Records which changelist the right-click was over, for the delete action, and selects
				// it for the menu's other actions without rebuilding the tree under the opening menu.
				root.PreviewMouseRightButtonDown += (_, e) => { directorySelectedChange = null; selectedChangeForDelete = change.Id; selectedPendingHeader = change.Id; buildingChangeTree = true; try { SelectPending(change.Id); } finally { buildingChangeTree = false; } };
				// Double-click anywhere in the container opens the full changelist view.
				root.MouseDoubleClick += (_, _) => ViewChangelist(change);
				changelistTree.Items.Add(root);
				// Restores the header selection recorded by earlier presses, which the rebuild
				// would otherwise lose.
				if (change.Id == selectedPendingHeader) root.IsSelected = true;
			}
			// Shelves whose changelist is not among the pending items get their own containers,
			// one per changelist id. These have no drop target or context menu.
			foreach (var group in workspaceShelves
				.Where(s => !pending.Items.Cast<Changelist>().Any(c => c.Id == s.ChangeId))
				.GroupBy(s => s.ChangeId)) {
				// When the changelist is also unknown to `workspaceChanges`, the header falls back
				// to the first shelf's description and the tooltip to the raw id.
				var change = workspaceChanges.FirstOrDefault(c => c.Id == group.Key);
				// The "shelf-change:" tag prefix keeps these containers distinct from pending
				// changelist ids in the expansion sets above, and they always open expanded.
				var root = new TreeViewItem {
					Header = change == null ? IconLabel("Pending Changelists", group.First().Description, false) : ChangeMetadataRow(change),
					Tag = $"shelf-change:{group.Key}",
					IsExpanded = true,
					ToolTip = change == null ? group.Key : ChangeDetails(change),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
					Template = ChangeContainerTemplate(),
					Width = Math.Max(300, ChangeRowWidth() + 28)
				};
				foreach (var shelf in group) root.Items.Add(ShelfNode(shelf));
				changelistTree.Items.Add(root);
			}
		} finally { buildingChangeTree = false; PaintPendingSelection(); }
	}

	/// <summary>
	/// A fresh template is built per call: a bordered panel with a header row, an expander and
	/// header content, and the child items indented 20 px beneath it.
	/// </summary>
	private static ControlTemplate ChangeContainerTemplate() {
		var t = new ControlTemplate(typeof(System.Windows.Controls.TreeViewItem));
		var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
		border.Name = "ChangeContainer"; border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, Theme.Border);
		border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(0));
		border.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(0));
		border.SetValue(System.Windows.Controls.Border.BackgroundProperty, Theme.Surface);
		var stack = new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
		border.AppendChild(stack);
		var header = new FrameworkElementFactory(typeof(System.Windows.Controls.DockPanel)); header.Name = "ChangeHeader"; header.SetValue(System.Windows.Controls.Panel.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
		header.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(3));
		stack.AppendChild(header);
		// Draw the disclosure marker inside each changelist container. Keep it
		// template-private so projects/folders in the same tree retain their
		// standard ToggleButton appearance and behavior.
		var expander = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
		expander.Name = "ChangeExpander"; expander.SetValue(System.Windows.FrameworkElement.WidthProperty, 18.0);
		expander.SetValue(System.Windows.FrameworkElement.HeightProperty, 20.0);
		expander.SetValue(System.Windows.Controls.ContentControl.ContentProperty, "▸");
		expander.SetValue(System.Windows.Controls.Control.BorderThicknessProperty, new System.Windows.Thickness(0));
		expander.SetValue(System.Windows.Controls.Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
		expander.SetValue(System.Windows.Controls.Control.ForegroundProperty, Theme.Text);
		expander.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "TreeDisclosure");
		// The two-way binding makes the toggle and the item's IsExpanded drive each other, so
		// clicks and code both open and close the container.
		expander.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsExpanded") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
		header.AppendChild(expander);
		var presenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)); presenter.SetValue(System.Windows.Controls.ContentPresenter.ContentSourceProperty, "Header");
		presenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
		header.AppendChild(presenter);
		// Naming the items presenter lets the collapsed trigger hide only the children while the
		// header stays visible.
		var items = new FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter)); items.Name = "ChangeContents"; items.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(20, 0, 2, 2));
		stack.AppendChild(items);
		t.VisualTree = border;
		// Triggers apply in order, so a later matching trigger overrides an earlier one on the
		// same property.
		var collapsed = new System.Windows.Trigger { Property = System.Windows.Controls.TreeViewItem.IsExpandedProperty, Value = false };
		collapsed.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.VisibilityProperty, System.Windows.Visibility.Collapsed, "ChangeContents"));
		t.Triggers.Add(collapsed);
		var expanded = new System.Windows.Trigger { Property = System.Windows.Controls.TreeViewItem.IsExpandedProperty, Value = true };
		expanded.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ContentControl.ContentProperty, "▾", "ChangeExpander"));
		t.Triggers.Add(expanded);
		// Selected headers get the selection background and white text.
		var selected = new System.Windows.Trigger { Property = System.Windows.Controls.TreeViewItem.IsSelectedProperty, Value = true };
		selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Panel.BackgroundProperty, Theme.Selection, "ChangeHeader"));
		selected.Setters.Add(new System.Windows.Setter(System.Windows.Documents.TextElement.ForegroundProperty, System.Windows.Media.Brushes.White, "ChangeHeader"));
		t.Triggers.Add(selected);
		// Added after the plain selected trigger so it overrides the background when the pending
		// pane is not active; the white text from the earlier trigger still applies.
		var inactiveSelected = new System.Windows.MultiTrigger();
		inactiveSelected.Conditions.Add(new System.Windows.Condition(System.Windows.Controls.TreeViewItem.IsSelectedProperty, true));
		inactiveSelected.Conditions.Add(new System.Windows.Condition(MainWindow.PendingActiveProperty, false));
		inactiveSelected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Panel.BackgroundProperty, Theme.InactiveSelection, "ChangeHeader"));
		t.Triggers.Add(inactiveSelected);
		return t;
	}
}
