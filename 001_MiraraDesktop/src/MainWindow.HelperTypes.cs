/*
 * Nested helper types that back MainWindow's bindings. They cover commands that enable or disable
 * workspace actions based on the selected changelist, the user's rights and the busy flag, and
 * editors that hold protection-rule edits and per-file reconcile or submit choices. Value
 * converters build the icon-and-text panels shown in lists. Both command types share the owner's
 * state and run their work through owner.Run.
 */
using Microsoft.Win32;
using Mirara.Core;
using System.Diagnostics;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Media.Animation;
namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed record PendingDrag(MainWindow Owner, string Workspace, string Source, string[] Paths);

    /// <summary>
    /// CanExecute is simply whether Reason is null, so the first check that returns a message
    /// disables the command and also supplies the text that explains why.
    /// </summary>
    private sealed class UiCommand(MainWindow owner, Func<Task> action, WorkspaceCommand kind, string label) : ICommand
    {
        public string? Reason
        {
            get
            {
                // A directory-mode revert returns here, whichever way it goes, so the ownership
                // and read-only checks below never apply to it.
                if (action.Method.Name == nameof(owner.Revert) && owner.DirectoryMode && owner.directorySelectedChange is not null)
                    return owner.CanAdminRevertDirectory(owner.directorySelectedChange) ? null :
                        "Only Super can revert pending files in another workspace; finish any running operation first.";
                // This blocks deleting another user's changelist for non-admins. If catalog is
                // null, the user counts as non-admin. If api is null, any changelist with a
                // non-null owner is blocked.
                if (owner.directorySelectedChange is { } selected &&
                    (kind == WorkspaceCommand.Delete || action.Method.Name == nameof(owner.DeleteSelected)) &&
                    owner.catalog?.User.Admin != true && selected.User != owner.api?.Username)
                    return "Only the owner or Super can delete this changelist.";
                // While a changelist from another workspace is selected, only the listed
                // read-style commands, Delete and DeleteSelected stay available.
                if (owner.directorySelectedChange is not null &&
                    kind is not (WorkspaceCommand.Connected or WorkspaceCommand.Sync or WorkspaceCommand.DiffHave or WorkspaceCommand.HistoryFile or WorkspaceCommand.Change or WorkspaceCommand.Delete) &&
                    action.Method.Name != nameof(owner.DeleteSelected))
                    return "Switch to the current workspace's changelist to edit or submit files.";
                // When no selection rule applies, availability comes from CurrentCommands.
                // DeleteSelected is checked as whatever delete kind CurrentDeleteCommand reports,
                // not as its own kind.
                return CommandAvailability.DisabledReason(
                    action.Method.Name == nameof(owner.DeleteSelected) ? owner.CurrentDeleteCommand() : kind,
                    owner.CurrentCommands());
            }
        }
        public bool CanExecute(object? parameter) => Reason is null;
        public async void Execute(object? parameter)
        {
            // CanExecute is checked again because the state may have changed between the last
            // requery and the click.
            if (CanExecute(parameter)) await owner.Run(action, label);
        }
        /// <summary>
        /// The event is tied to RequerySuggested, so WPF re-evaluates Reason on its own requery
        /// passes and no code raises the event directly.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }

    private sealed record FileRule(string Path, int Head, string Type, bool Exclusive, bool Override);

    private sealed class ActionIconConverter : IValueConverter
    {
        /// <summary>
        /// A PendingFileRow that has a File reuses the FileCaption panel with its last child
        /// removed, and the action text takes that slot. Any other value draws a 12-pixel icon for
        /// the action string, which is empty for values that are neither rows nor strings.
        /// </summary>
        public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) { var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }; var action = v is PendingFileRow row ? row.Action : v as string ?? ""; if (v is PendingFileRow prow && prow.File is { } file) { var caption = (StackPanel)FileCaption(file); caption.Children.RemoveAt(caption.Children.Count - 1); panel.Children.Add(caption); } else panel.Children.Add(DrawIcon(action, 12, false)); panel.Children.Add(new TextBlock { Text = action, Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }); return panel; }
        /// <summary>
        /// The converter is one-way only.
        /// </summary>
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }

    private sealed class FeedbackScope(Action? close) : IDisposable
    {
        public void Dispose()
        {
            // Interlocked.Exchange clears the callback as it reads it, so close runs at most once
            // even when Dispose is called again or from two threads.
            var action = Interlocked.Exchange(ref close, null);
            action?.Invoke();
        }
    }

    private sealed class PendingCommand(MainWindow owner, Func<Task> action, Func<bool> can) : ICommand
    {
        /// <summary>
        /// The command stays disabled while the owner is busy, before the caller's own predicate is
        /// consulted.
        /// </summary>
        public bool CanExecute(object? p) => !owner.busy && can();
        public async void Execute(object? p) { if (CanExecute(p)) await owner.Run(action); }
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }

    /// <summary>
    /// ProtectionRule is replaced with a with-copy on every set. Changed raises PropertyChanged
    /// with an empty name, which tells WPF that every property may have changed, so Error and
    /// FolderFile refresh too.
    /// </summary>
    private sealed class RuleEditor : System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// draftPath keeps Folder/File text that failed to parse so the box goes on showing it, and
        /// pathError holds the message for it.
        /// </summary>
        private ProtectionRule rule; private string? draftPath; private string pathError;
        public RuleEditor(ProtectionRule r) { rule = r; pathError = ""; }
        public string SubjectType { get => rule.SubjectType; set { rule = rule with { SubjectType = value }; Changed(); } }
        public string Subject { get => rule.Subject; set { rule = rule with { Subject = value }; Changed(); } }
        /// <summary>
        /// Setting Repo or Path directly makes the rule authoritative again, so any unparsed draft
        /// and its error are dropped.
        /// </summary>
        public string Repo { get => rule.Repo; set { rule = rule with { Repo = value }; draftPath = null; pathError = ""; Changed(); } }
        public string Path { get => rule.Path; set { rule = rule with { Path = value }; draftPath = null; pathError = ""; Changed(); } }
        /// <summary>
        /// Picking super forces a user subject over the whole server, with Repo "*" and Path "...".
        /// </summary>
        public string Role { get => rule.Role; set { rule = value == "super" ? rule with { Role = value, SubjectType = "user", Repo = "*", Path = "..." } : rule with { Role = value }; draftPath = null; pathError = ""; Changed(); } }
        /// <summary>
        /// Labels other than the three listed pass through unchanged as role names.
        /// </summary>
        public string AccessLevel { get => AccessLabel(Role); set => Role = value switch { "no access" => "none", "read" => "reader", "write" => "writer", _ => value }; }
        public string Host { get => "*"; }
        /// <summary>
        /// With no draft, Repo "*" shows as "//...", and Repo "game" with Path "Content/..." shows
        /// as "//game/Content/...". An empty Path shows as "...".
        /// </summary>
        public string FolderFile { get => draftPath ?? (rule.Repo == "*" ? "//..." : "//" + rule.Repo + "/" + (rule.Path == "" ? "..." : rule.Path));
            set { draftPath = value; pathError = ""; var path = value.Trim();
                // For "//game/Content/...", IndexOf on "game/Content/..." gives 4, so repo is
                // path[2..6] = "game" and rest is path[7..] = "Content/...". "//game/" gives Path
                // "...". "//game" has no slash after the repo, and "///x" gives index 0; both fall
                // through to the error.
                if (path == "//...") { rule = rule with { Repo = "*", Path = "..." }; draftPath = null; }
                else if (path.StartsWith("//", StringComparison.Ordinal) && path[2..].IndexOf('/') is > 0 and var i)
                { var repo = path[2..(i + 2)]; var rest = path[(i + 3)..]; rule = rule with { Repo = repo, Path = rest == "" ? "..." : rest }; draftPath = null; }
                else pathError = "Enter a full depot path, for example //development test/Content/... .";
                Changed(); } }
        public string Comment { get => rule.Comment; set { rule = rule with { Comment = value }; Changed(); } }
        /// <summary>
        /// Checks run in order: the parse error, a missing depot, global scope without Super, then
        /// Super on a narrower scope. An empty string means the rule is valid.
        /// </summary>
        public string Error => pathError != "" ? pathError : rule.Repo == "" ? "Choose a depot in Folder/File." :
            rule.Repo == "*" && rule.Role != "super" ? "Global //... scope requires Super. Choose //depot/... for this access level." :
            rule.Role == "super" && (rule.Repo != "*" || rule.Path != "...") ? "Super covers the entire server: use //... ." : "";
        /// <summary>
        /// Errors are reported only on FolderFile, so validation shows against that field alone.
        /// </summary>
        public string this[string property] { get => property == nameof(FolderFile) ? Error : ""; }
        /// <summary>
        /// Only the committed value is normalised. " /Content/ " becomes "Content": whitespace is
        /// trimmed first, then slashes.
        /// </summary>
        public ProtectionRule Value => rule with { Path = rule.Path.Trim().Trim('/'), Comment = rule.Comment.Trim() };
        private void Changed() => PropertyChanged?.Invoke(this, new(""));
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    internal sealed class ReconcileChoice(ReconcileItem item) : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Every reconcile item starts included.
        /// </summary>
        private bool include = true;
        public ReconcileItem Item { get; } = item;
        public string Path => Item.Path;
        public string Action => Item.Action;
        public string Reason => Item.Reason;
        public bool Include { get => include; set { include = value; PropertyChanged?.Invoke(this, new(nameof(Include))); } }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    private sealed class SubmitChoice : System.ComponentModel.INotifyPropertyChanged
    {
        private bool allowUnchanged; private bool include;
        /// <summary>
        /// A file that has a Problem can never start included. Unchanged files are allowed until
        /// SetUnchangedAllowed says otherwise.
        /// </summary>
        public SubmitChoice(SubmitFile file, bool included) { File = file; allowUnchanged = true; include = included && file.Problem is null; }
        /// <summary>A shelved file, with the workspace row it would restore over.</summary>
        public SubmitChoice(string path, bool included, RemoteFile? review, string action) : this(new SubmitFile(path, action, review?.Head ?? 0, ""), included) => Review = review;
        public RemoteFile? Review { get; }
        /// <summary>Marks an add that the operation will remove from disk.</summary>
        public bool WillRemove { get => willRemove; set { willRemove = value; PropertyChanged?.Invoke(this, new(nameof(WillRemove))); } }
        private bool willRemove, blocked;
        public SubmitFile File { get; }
        public string Path => File.Path;
        public string DisplayAction => File.DisplayAction;
        public long Size => File.Size;
        /// <summary>
        /// Setting it false locks the file's row as it is; setting it true lifts only that lock.
        /// </summary>
        public bool CanInclude { get => !blocked && File.Problem == null && (!File.Unchanged || allowUnchanged); set { blocked = !value; PropertyChanged?.Invoke(this, new(nameof(CanInclude))); } }
        /// <summary>
        /// The file's own problem wins over the unchanged message. Only rows with neither show
        /// "Ready".
        /// </summary>
        public string Problem => File.Problem ?? (File.Unchanged && !allowUnchanged ? "Unchanged: enable the option above to include" : "Ready");
        /// <summary>
        /// Only unchanged files have their Include reset, to value &amp;&amp; select, and the
        /// Include setter further limits that by CanInclude. Every other file keeps its current
        /// choice.
        /// </summary>
        public void SetUnchangedAllowed(bool value, bool select) { allowUnchanged = value; if (File.Unchanged) Include = value && select; PropertyChanged?.Invoke(this, new(nameof(CanInclude))); PropertyChanged?.Invoke(this, new(nameof(Problem))); }
        /// <summary>
        /// Include cannot be set true while CanInclude is false. For example, a file with a Problem
        /// always stays excluded.
        /// </summary>
        public bool Include { get => include; set { include = value && CanInclude; PropertyChanged?.Invoke(this, new(nameof(Include))); } }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    private sealed class WorkspaceLabelConverter : IValueConverter
    {
        /// <summary>
        /// A null value yields a Workspace icon with an empty label.
        /// </summary>
        public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) => IconLabel("Workspace", v?.ToString() ?? "", false);
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }

    private sealed record WorkspaceFilterChoice(string Value, string Label);
}
