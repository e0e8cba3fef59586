/*
 * Holds the state objects behind several MainWindow dialogs, plus a shared set of small selector
 * methods. CachedLambdas exposes one shared instance whose methods map, rank and filter core types
 * such as changes, repositories, rules and tree nodes. FavoritesDialog, FeedbackForm and
 * SecretDialog pair WPF controls with handlers that keep their buttons in step with the input.
 * Favorites edits go through the owner window and are then redisplayed, feedback is posted as JSON
 * with the reply shown in place, and the secret dialog enables Save only for a matching secret
 * within the byte limits. UserEditor only carries fields for the user editing dialog.
 */
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed class CachedLambdas {
        /// <summary>
        /// A single shared instance is enough because no method here keeps state; each result
        /// depends only on its argument.
        /// </summary>
        public readonly static MainWindow.CachedLambdas Instance = new MainWindow.CachedLambdas();

        internal bool AlwaysTrue() {
            return true;
        }

        internal string DescribeChange(global::Mirara.Core.ChangeFile f) {
            // For example, action "edit" and path "src/a.cs" give "edit · src/a.cs".
            return f.Action + " · " + f.Path;
        }

        internal int RoleRank(global::Mirara.Core.Repository r) {
            int result;
            // Higher rank means more rights. Any role other than the three listed, including null,
            // ranks 1, the same as the lowest known role.
            switch (r.Role)
            {
                case "admin":
                    result = 4;
                    break;

                case "maintainer":
                    result = 3;
                    break;

                case "writer":
                    result = 2;
                    break;

                default:
                    result = 1;
                    break;
            }

            return result;
        }

        internal bool IsRealWorkspace(global::Mirara.Core.Workspace w) {
            return !global::Mirara.Core.WorkspaceViews.IsSmokeFixture(w.Name, w.Repo);
        }

        internal string ChangePath(global::Mirara.Core.ChangeFile f) {
            return f.Path;
        }

        internal MainWindow.SubmitChoice ToSubmitChoice(global::Mirara.Core.ChangeFile f) {
            // The choice starts included. A null BlobHash becomes an empty string, the unchanged
            // flag is false, and the trailing number is 0.
            return new SubmitChoice(new global::Mirara.Core.SubmitFile(f.Path, f.Action, f.BaseRevision, f.BlobHash ?? "", false, null, 0L), true);
        }

        internal string PendingPath(global::Mirara.Desktop.PendingFileRow f) {
            return f.Path;
        }

        internal string LocalPath(global::Mirara.Core.LocalFile f) {
            return f.Path;
        }

        internal string PendingPathKey(global::Mirara.Desktop.PendingFileRow f) {
            return f.Path;
        }

        internal bool IsNodeExpanded(TreeViewItem n) {
            return n.IsExpanded;
        }

        internal string NodeTag(TreeViewItem n) {
            // The null-conditional yields null for an untagged node instead of throwing.
            return n.Tag?.ToString();
        }

        internal global::Mirara.Core.ProtectionRule RuleValue(MainWindow.RuleEditor r) {
            return r.Value;
        }

        internal bool IsLiteralPath(string p) {
            return !p.Contains('*') && !p.Contains('?') && !p.Contains("...", System.StringComparison.Ordinal);
        }

        internal int SlashCount(string p) {
            // Counts path depth by separators, so "a/b/c" gives 2 and a bare name gives 0.
            return System.Linq.Enumerable.Count<char>(p, (char c) => c == '/');
        }

        internal string Identity(string p) {
            return p;
        }

        internal int NonEmptyRank(string p) {
            // Only the empty string gets 0, so an ascending sort places it before every non-empty
            // path.
            return (p == "") ? 0 : 1;
        }

        internal bool HasRuleError(MainWindow.RuleEditor r) {
            return r.Error != "";
        }

        internal global::Mirara.Core.ProtectionRule ValidRuleValue(MainWindow.RuleEditor r) {
            return r.Value;
        }

        internal bool IsMaintainer(global::Mirara.Core.Repository r) {
            return r.Role == "maintainer";
        }

        internal string StreamName(global::Mirara.Core.StreamInfo s) {
            return s.Name;
        }

        internal bool IsMove(global::Mirara.Core.ChangeFile f) {
            // This is true only when Source is set and its Kind is "move". A null Source gives
            // false instead of an exception.
            return f.Source?.Kind == "move";
        }

        internal (string, string) MovePair(global::Mirara.Core.ChangeFile f) {
            // Source is dereferenced without a check, so this needs a file for which IsMove is
            // true.
            return (f.Source.Path, f.Path);
        }

        internal bool IsUnchanged(global::Mirara.Core.SubmitFile f) {
            return f.Unchanged;
        }

        internal bool IsIncluded(MainWindow.SubmitChoice c) {
            return c.Include;
        }

        internal global::Mirara.Core.SubmitFile ChoiceFile(MainWindow.SubmitChoice c) {
            return c.File;
        }

        internal string SubmitPath(global::Mirara.Core.SubmitFile f) {
            return f.Path;
        }

        internal int FoldersFirst(TreeViewItem n) {
            // The cast requires a string Tag. A tag ending in '/' ranks 0, so an ascending sort
            // lists folders before files.
            return ((string)n.Tag).EndsWith('/') ? 0 : 1;
        }

        internal bool IsBinary(string f) {
            string extension = System.IO.Path.GetExtension(f);
            // GetExtension keeps the leading dot and the comparison is case-sensitive, so
            // "app.exe" matches and "APP.EXE" does not.
            return extension == ".exe" || extension == ".dll";
        }

        internal bool IsPending(global::Mirara.Core.Changelist c) {
            return c.Status == "pending";
        }

        internal System.DateTimeOffset CreatedAt(global::Mirara.Core.Changelist c) {
            return c.CreatedAt;
        }

        internal global::Mirara.Core.LocalFile ServerOnlyFile(global::Mirara.Core.RemoteFile f) {
            // Builds a local row for a file that exists only remotely. It is labelled "Server
            // only", takes its revision from f.Head, and keeps the remote entry as its last
            // argument.
            return new global::Mirara.Core.LocalFile(f.Path, "Server only", 0, f.Head, "", null, false, f);
        }

        internal string WorkspaceName(WorkspaceRow w) {
            return w.Name;
        }

        internal string DescribeMapping(global::Mirara.Core.WorkspaceMappingRule r) {
            // For example, an excluded rule gives "Exclude " followed by the depot path, "  ->  ",
            // then the client path.
            return (r.Exclude ? "Exclude " : "Include ") + r.Depot + "  ->  " + r.Client;
        }
    }

    private sealed class FavoritesDialog {
        public DataGrid grid;

        public MainWindow owner;

        public StackPanel actions;

        public Button edit;

        public Button open;

        public Button remove;

        internal void Refresh() {
            // The grid gets a snapshot array, not the live list, so every change to the favorites
            // must be followed by Refresh to show up.
            grid.ItemsSource = owner.preferences.FavoriteConnections.ToArray();
        }

        internal Button AddAction(string label, System.Action action) {
            Button b = new Button {
                Content = label,
                ToolTip = label,
                Margin = new Thickness(0.0, 0.0, 6.0, 0.0)
            };
            // The action runs on each click. Buttons are appended to the actions panel in the
            // order AddAction is called.
            b.Click += delegate {
                action();
            };
            actions.Children.Add(b);
            return b;
        }

        internal void AddFavorite() {
            owner.EditFavorite(null);
            Refresh();
        }

        internal void EditSelected() {
            if (grid.SelectedItem is FavoriteConnection value)
            {
                owner.EditFavorite(value);
                Refresh();
            }
        }

        internal void OpenSelected() {
            if (grid.SelectedItem is FavoriteConnection value)
            {
                owner.OpenConnection(value.Server, value.User);
            }
        }

        internal void RemoveSelected() {
            // The selection is copied to an array first, then each selected favorite is removed
            // from the preferences list before a single save.
            foreach (FavoriteConnection item in System.Linq.Enumerable.ToArray<FavoriteConnection>(System.Linq.Enumerable.Cast<FavoriteConnection>(grid.SelectedItems)))
            {
                owner.preferences.FavoriteConnections.Remove(item);
            }

            owner.preferences.Save();
            Refresh();
        }

        internal void UpdateButtons() {
            // Edit and Open need exactly one selected row, while Remove accepts one or more.
            edit.IsEnabled = (open.IsEnabled = grid.SelectedItems.Count == 1);
            remove.IsEnabled = grid.SelectedItems.Count > 0;
        }

        internal void OnSelectionChanged(object a, SelectionChangedEventArgs b) {
            UpdateButtons();
        }

        internal void OnRowDoubleClick(object a, MouseButtonEventArgs e) {
            // Walks up from the clicked element to its row. A double-click outside any data row
            // yields null and does nothing.
            DataGridRow dataGridRow = ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) as DataGridRow;
            if (dataGridRow?.Item is FavoriteConnection favoriteConnection)
            {
                // Marking the event handled stops further processing of this double-click once the
                // edit opens.
                e.Handled = true;
                owner.EditFavorite(favoriteConnection);
                Refresh();
            }
        }
    }

    private sealed class FeedbackForm {
        public StackPanel fields;

        public TextBox subject;

        public TextBox message;

        public TextBlock result;

        public Button send;

        public ComboBox category;

        public TextBox email;

        public CheckBox version;

        public TextBox logs;

        internal TextBox AddField(string label, int max, int height = 0) {
            fields.Children.Add(new TextBlock {
                Text = label
            });
            TextBox textBox = new TextBox {
                MaxLength = max,
                Margin = new Thickness(0.0, 4.0, 0.0, 10.0)
            };
            // A positive height turns the box into a wrapping multi-line field with a scroll bar.
            // The default 0 leaves it single-line.
            if (height > 0)
            {
                textBox.Height = height;
                textBox.AcceptsReturn = true;
                textBox.TextWrapping = TextWrapping.Wrap;
                textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }

            fields.Children.Add(textBox);
            return textBox;
        }

        internal async void OnSend(object a, RoutedEventArgs b) {
            // Both texts are trimmed before the check. A 2-character subject or a 9-character
            // message is rejected, and nothing is sent.
            if (subject.Text.Trim().Length < 3 || message.Text.Trim().Length < 10)
            {
                result.Text = "Enter a subject and a message of at least 10 characters.";
                return;
            }

            // Send stays disabled while the request is in flight, so a second click cannot post
            // the same feedback twice.
            send.IsEnabled = false;
            result.Text = "Sending…";
            try
            {
                using System.Net.Http.HttpClient http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler {
                    UseCookies = false
                }) {
                    Timeout = System.TimeSpan.FromSeconds(30.0)
                };
                http.DefaultRequestHeaders.Add("Origin", "https://accounts.mirara.com");
                // The version field is filled only when its box is checked and is an empty string
                // otherwise. A non-string selected category is sent as null.
                System.Net.Http.HttpResponseMessage response = await http.PostAsJsonAsync(ProductUpdates.FeedbackEndpoint, new {
                    category = category.SelectedItem as string,
                    subject = subject.Text,
                    message = message.Text,
                    email = email.Text,
                    version = version.IsChecked == true ? global::Mirara.Core.ProductUpdates.Version : "",
                    logs = logs.Text
                });
                using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode)
                {
                    // The server's "error" text is used when present, otherwise a generic message.
                    throw new System.InvalidOperationException(document.RootElement.TryGetProperty("error", out System.Text.Json.JsonElement error) ? error.GetString() : "Feedback could not be sent.");
                }

                result.Text = "Feedback saved. Reference: " + document.RootElement.GetProperty("reference").GetString();
                // On success the form is locked and Send hidden, so the same draft cannot be
                // submitted again.
                fields.IsEnabled = false;
                send.Visibility = Visibility.Collapsed;
            }
            catch (System.Exception exception)
            {
                result.Text = exception.Message + " Your draft is still here.";
                // On any failure, including timeout after 30 seconds, the typed text stays in
                // place and Send is re-enabled for a retry.
                send.IsEnabled = true;
            }
        }
    }

    private sealed class SecretDialog {
        public Button save;

        public TextBox name;

        public PasswordBox secret;

        public PasswordBox repeat;

        public Window window;

        internal void Validate() {
            // All four checks must hold. The limits count UTF-8 bytes, not characters, so six 'é'
            // characters (two bytes each) reach the 12-byte minimum.
            save.IsEnabled = (MainWindow.ValidIdentifier(name.Text) && secret.Password == repeat.Password && System.Text.Encoding.UTF8.GetByteCount(secret.Password) >= 12 && System.Text.Encoding.UTF8.GetByteCount(secret.Password) <= 72);
        }

        /// <summary>
        /// Each of the three inputs revalidates on every change, so Save always reflects the
        /// current name and both password boxes.
        /// </summary>
        internal void OnNameChanged(object a, TextChangedEventArgs b) {
            Validate();
        }

        internal void OnSecretChanged(object a, RoutedEventArgs b) {
            Validate();
        }

        internal void OnRepeatChanged(object a, RoutedEventArgs b) {
            Validate();
        }

        internal void OnSave(object a, RoutedEventArgs b) {
            // Setting DialogResult closes a modally shown window and reports success. Validation
            // is not repeated here, so it relies on Save being enabled only by Validate.
            window.DialogResult = true;
        }
    }

    private sealed partial class UserEditor {
        public CheckBox license;

        public Mirara.Core.Account user;

        public LicenseInfo seats;

        public Button save;

        public bool saving;

        public TextBox fullName;

        public TextBox email;

        public CheckBox admin;

        public CheckBox disabled;

        public Button allocate;

        public SeatManagement pool;

        public MainWindow owner;

        public TextBlock capacity;

        public TextBlock error;

        public Window window;

        /// <summary>
        /// All state is plain public fields with no logic of their own here; code holding the
        /// editor reads and writes the account, seat information, saving flag and this account
        /// predicate directly.
        /// </summary>
        public System.Func<Mirara.Core.Account, bool> accountFilter;
    }
}
