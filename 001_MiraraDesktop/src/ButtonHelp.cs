/*
 * Converts a button label into tooltip text for XAML bindings. A known label, matched without
 * regard to case, maps to a fixed help sentence. Any other label becomes a sentence made from the
 * label itself. Only the label-to-text direction is supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Mirara.Desktop;

public sealed class ButtonHelp : IValueConverter
{
    /// <summary>
    /// Keys must match the button labels except for case. The single ellipsis character is part of
    /// several keys, so a label written with three dots, such as "Submit...", finds no entry and
    /// falls back to the generated text.
    /// </summary>
    static readonly Dictionary<string, string> Help = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Connect"] = "Sign in to this server. Your password and session stay in this window's memory.",
        ["Sign out"] = "End this window's connection. Other connection windows remain signed in.",
        ["Refresh"] = "Rescan local files and reload server revisions, locks and pending changes. Shortcut: F5.",
        ["Sync selected"] = "Download the selected server files. Modified or unverified local files are protected.",
        ["Sync all"] = "Download this repository into the current workspace. Local edits are never silently overwritten.",
        ["Check out"] = "Lock existing files for editing. Safely download untouched files if needed; keep existing local edits.",
        ["Unlock"] = "Release your locks on the selected files. Keep local files and pending changes.",
        ["Add files"] = "Mark selected new files for the pending change. Submit will collect their latest contents.",
        ["Mark for delete"] = "Mark selected files for deletion on submit. Review deletions before publishing.",
        ["History / lock"] = "Show the selected file's revisions and lock owner in the History tab.",
        ["Open folder"] = "Open the selected folder or the selected file's containing folder. For unsynced paths, open the closest existing parent.",
        ["My workspaces…"] = "Find, switch, set up or delete workspaces owned by your account. Shortcut: Ctrl+W.",
        ["New repository"] = "Create a named repository on the server. Administrator access is required.",
        ["New workspace"] = "Create a workspace with a name and required local project folder.",
        ["Set up / locate folder…"] = "Choose the local root for an older workspace or locate its folder on this PC.",
        ["Delete selection"] = "Delete an empty named changelist when its header is selected; otherwise mark selected tree files for deletion. Changelist deletion also supports the Delete key.",
        ["Delete changelist…"] = "Delete an empty named pending changelist. Move or revert its files and delete associated shelves first. The default and submitted history are protected.",
        ["New change"] = "Create another pending changelist with its own description. Shortcut: Ctrl+N.",
        ["Submit…"] = "Review your changed checked-out files, upload their current contents, and submit them together.",
        ["Cancel operation"] = "Request cancellation. Completed server changes remain committed; refresh before retrying.",
        ["Browse…"] = "Choose an existing local directory using the folder picker.",
        ["Create workspace"] = "Create the local folder if needed, bind it to this workspace, and register it on the server.",
        ["Save local folder"] = "Save this workspace's folder and computer details. Existing files remain in place.",
        ["Switch"] = "Make the selected workspace active in this window.",
        ["Switch to selected workspace"] = "Load the selected workspace and its remembered local folder.",
        ["New workspace…"] = "Create a new workspace with its own local folder.",
        ["Delete selected…"] = "Review deletion of selected workspace records. Local files and repository history are kept.",
        ["Manage…"] = "Open the full workspace manager with search, filters, folder setup and deletion.",
        ["New…"] = "Create a workspace in the currently selected repository.",
        ["Browse revisions…"] = "Preview or save a historical revision without changing workspace sync state.",
        ["Save revision copy…"] = "Save the selected revision to a separate file. This does not sync or acknowledge your workspace.",
        ["Preview text"] = "View this revision as text when its encoding and size are supported.",
        ["Append Unreal build folders"] = "Add common generated Unreal folders to the editor. Review the rules and save to apply them.",
        ["Save rules"] = "Save ignore patterns for untracked files. Already tracked files remain visible.",
        ["Create user"] = "Create this server account with the entered password. Repository access is assigned separately.",
        ["Save"] = "Apply the values entered in this dialog.",
        ["Create"] = "Create the item using the values entered in this dialog.",
        ["Apply"] = "Apply the settings entered in this dialog.",
    };
    /// <summary>
    /// Fallback: trailing ellipsis and dot characters are removed and one period is added, so
    /// "Export…" gives "Export.", "Go..." gives "Go." and "Done." stays "Done.". An empty label
    /// gives ".".
    /// </summary>
    public static string Text(string label) => Help.GetValueOrDefault(label, label.TrimEnd('…', '.') + ".");
    /// <summary>
    /// A null value is treated as an empty label, which yields ".".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Text(value?.ToString() ?? "");
    /// <summary>
    /// Converting back always throws, so this converter suits one-way bindings only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
