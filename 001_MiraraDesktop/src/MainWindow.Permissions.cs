/*
 * Backs the protections editor in the administration window. It loads every repository's file and
 * folder paths, wires the editor's controls to its handlers, and shows the chosen subject's role
 * in the chosen repository. Start attaches the handlers and fills the repository box before
 * selecting a user, then draws the rules and grants. The subjects tab decides whether the subject
 * is a user or a group, and ShowRights reads that subject's role from the administration snapshot.
 * The remaining members build the grid's combo and name columns and the icon tool and save
 * buttons.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using Mirara.Core;
namespace Mirara.Desktop;
public partial class MainWindow
{
    sealed partial class ProtectionsEditor
    {
        public Administration snapshot;
        public Api connection;
        /// <summary>
        /// Maps each repository name to its file paths plus every ancestor folder and the empty
        /// root path; LoadPaths fills it.
        /// </summary>
        public Dictionary<string, HashSet<string>> paths;
        public TabControl subjects;
        public ListBox groups;
        public ListBox users;
        public DataGrid grid;
        public WrapPanel tools;
        public StackPanel saveTools;
        public TextBlock caption;
        public bool dirty;
        public TreeView tree;
        public Dictionary<string, (string, string)> targets;
        public ObservableCollection<RuleEditor> rules;
        public Button save;
        public bool working;
        public Button reload;
        public Button undo;
        public List<ProtectionRule[]> undoHistory;
        public Button redo;
        public List<ProtectionRule[]> redoHistory;
        public Button add;
        public Button duplicate;
        public Button remove;
        public Button up;
        public Button down;
        public bool loading;
        public ProtectionRule[] lastDraft;
        public ProtectionTable saved;
        public TextBlock note;
        public TabControl editorTabs;
        public DataGrid grants;
        public ComboBox repoChoice;
        public ComboBox roleChoice;
        public TextBox search;
        public MainWindow owner;
        public Grid root;

        internal async Task LoadPaths()
        {
            var current = new Dictionary<string, HashSet<string>>();
            foreach (var repo in snapshot.Repositories)
            {
                // The empty string stands for the repository root.
                var entries = new HashSet<string>(StringComparer.Ordinal) { "" };
                foreach (var file in await connection.Get<RemoteFile[]>("v1/files" + Api.Query(("repo", repo.Name))))
                {
                    entries.Add(file.Path);
                    var parts = file.Path.Split('/');
                    // Adds each ancestor folder, so a/b/c.txt gives a and a/b besides the full
                    // path.
                    for (var i = 1; i < parts.Length; i++)
                        entries.Add(string.Join('/', parts.Take(i)));
                }
                current[repo.Name] = entries;
            }
            // Assigned only after every repository is read, so a failed request leaves the
            // previous map in place.
            paths = current;
        }

        /// <summary>
        /// Tab index 1 is the group tab; any other index, including none selected, means user.
        /// </summary>
        internal string SubjectKind() => subjects.SelectedIndex == 1 ? "group" : "user";

        /// <summary>
        /// Joins the editor's handlers to its controls and shows the saved table for the connected
        /// user, or the first account.
        /// </summary>
        internal async Task Start(Button apply, Button history)
        {
            save.Click += SaveRules; reload.Click += Reload; history.Click += ShowHistory; apply.Click += SaveRights;
            users.SelectionChanged += UsersChanged; groups.SelectionChanged += GroupsChanged; subjects.SelectionChanged += (_, _) => ShowRights();
            repoChoice.SelectionChanged += RepoChanged; search.TextChanged += SearchChanged;
            // The administration window asks this state before closing over unsaved rules.
            root.Tag = (Func<string>)State;
            // Awaited first so the repository box has items before the user is chosen and rights
            // are shown.
            await FillRepos();
            Filter();
            // Prefers the connected account, and keeps the current selection when that account is
            // not listed.
            users.SelectedItem = users.Items.Cast<Account>().FirstOrDefault(u => u.Username == connection.Username) ?? users.SelectedItem;
            RenderRules();
            Populate();
        }

        /// <summary>
        /// Reads the repositories and their folders again.
        /// </summary>
        internal async Task FillRepos()
        {
            await LoadPaths();
            // Read before ItemsSource is replaced so the same repository can be chosen again. If
            // it is gone, the first one is taken, or none when there are no repositories.
            var selected = repoChoice.SelectedItem as string;
            repoChoice.ItemsSource = snapshot.Repositories.Select(r => r.Name).ToArray();
            repoChoice.SelectedItem = repoChoice.Items.Cast<string>().FirstOrDefault(r => r == selected) ?? repoChoice.Items.Cast<string>().FirstOrDefault();
        }

        /// <summary>
        /// Shows the saved table as the draft, with no undo or redo steps.
        /// </summary>
        internal void RenderRules() => Load();

        /// <summary>
        /// Refreshes what the administration snapshot shows: the grants and the selected
        /// subject's rights.
        /// </summary>
        internal void Populate() { GrantsBuild(); ShowRights(); }

        /// <summary>
        /// Sets the role box to the selected subject's grant in the chosen repository and
        /// redraws its effective access.
        /// </summary>
        internal void ShowRights()
        {
            var repo = repoChoice.SelectedItem as string ?? "";
            var subject = SubjectName();
            // Users take the first permission row for this user and repository; groups take the
            // group's grant for the repository.
            var role = SubjectKind() == "user"
                ? snapshot.Permissions.FirstOrDefault(p => p.User == subject && p.Repo == repo)?.Role
                : snapshot.Groups?.FirstOrDefault(g => g.Name == subject)?.Grants.GetValueOrDefault(repo);
            // A missing or empty role shows as none.
            roleChoice.SelectedItem = string.IsNullOrEmpty(role) ? "none" : role;
            RefreshCaption();
        }

        /// <summary>
        /// Gives an empty string when nothing is selected on the active tab.
        /// </summary>
        internal string SubjectName() => SubjectKind() == "group"
            ? (groups.SelectedItem as AdminGroup)?.Name ?? ""
            : (users.SelectedItem as Account)?.Username ?? "";

        internal void ChoiceColumn(string title, string property, IEnumerable<string> values, double width) =>
            grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = title,
                ItemsSource = values.ToArray(),
                SelectedItemBinding = new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = width
            });

        internal void SubjectColumn()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("Subject"));
            var editor = new FrameworkElementFactory(typeof(ComboBox));
            editor.SetValue(ComboBox.IsEditableProperty, true);
            // Text search is off so typing is not completed to a listed name, letting free text
            // stand.
            editor.SetValue(ItemsControl.IsTextSearchEnabledProperty, false);
            // Suggests * first, then users, then groups. Distinct drops a group named like a user,
            // and the list is fixed when the column is made.
            editor.SetValue(ItemsControl.ItemsSourceProperty, new[] { "*" }.Concat(snapshot.Users.Select(u => u.Username)).Concat(snapshot.Groups.Select(g => g.Name)).Distinct().ToArray());
            editor.SetBinding(ComboBox.TextProperty, new Binding("Subject") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Name",
                Width = 155,
                CellTemplate = new DataTemplate { VisualTree = text },
                CellEditingTemplate = new DataTemplate { VisualTree = editor }
            });
        }

        internal Button ToolButton(string title, string icon, string tip, Action action)
        {
            var button = new Button { Tag = title, Content = DrawIcon(icon, 14), ToolTip = tip, Width = 28, Height = 26, Padding = new(4), Margin = new(0, 0, 3, 0) };
            // Gives the icon-only button an accessible name from its title.
            AutomationProperties.SetName(button, title);
            button.Click += (_, _) => action();
            tools.Children.Add(button);
            return button;
        }

        internal Button SaveButton(string title, string icon, string tip)
        {
            // No click handler is attached here; the button is only added to saveTools.
            var button = new Button { Tag = title, Content = IconLabel(icon, title), ToolTip = tip, Height = 26, Padding = new(7, 2, 7, 2) };
            saveTools.Children.Add(button);
            return button;
        }
    }
}
