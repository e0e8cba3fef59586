using System.IO;
using System.Text.Json;
using Mirara.Core;

namespace Mirara.Desktop;

/// <summary>
/// The desktop's own settings for this Windows user, kept as JSON under the local application
/// data. Passwords are never stored here.
/// </summary>
public sealed class Preferences
{
    static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirara", "preferences.json");

    public string Server { get; set; } = "";
    public string Username { get; set; } = "";
    public string Theme { get; set; } = "Light";
    public string InterfaceSize { get; set; } = "Small";
    public bool ReconnectOnStartup { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public bool AutoInstallUpdates { get; set; }
    public bool SubmitSound { get; set; }
    public bool AutoRefreshLocal { get; set; } = true;
    public int RefreshSeconds { get; set; } = 10;
    public DateTimeOffset LastUpdateCheck { get; set; }
    public string LastWorkspace { get; set; } = "";
    public string ChangeSortField { get; set; } = "Change";
    public bool ChangeSortDescending { get; set; }
    public string TreeSort { get; set; } = "Name";
    public bool TreeSortDescending { get; set; }
    public bool ShowLogTimestamps { get; set; } = true;
    /// <summary>Local folder of each workspace, keyed by MainWindow.WorkspaceKey.</summary>
    public Dictionary<string, string> Folders { get; set; } = [];
    public List<string> RecentWorkspaces { get; set; } = [];
    public List<FavoriteConnection> FavoriteConnections { get; set; } = [];
    public List<FavoriteConnection> RecentConnections { get; set; } = [];
    public List<string> VisiblePanels { get; set; } = ["Pending Changelists", "History", "Workspaces", "Find Files"];
    public List<string> HistoryColumns { get; set; } = ["Number", "Changelist", "SubmittedLocal", "User", "Workspace", "Message", "Action"];
    public List<string> ChangeColumns { get; set; } = ["Description", "User", "Workspace", "Date"];
    public List<string> ChangeColumnOrder { get; set; } = [];
    public Dictionary<string, double> ChangeColumnWidths { get; set; } = [];
    public List<LogLevel> OutputLevels { get; set; } = [.. Enum.GetValues<LogLevel>()];

    /// <summary>The saved preferences, or the defaults when none are saved or they can't be read.</summary>
    public static Preferences Load()
    {
        try { return JsonSerializer.Deserialize<Preferences>(System.IO.File.ReadAllText(File)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        // Written beside the file and moved over it, so an interrupted save keeps the old file.
        var temp = File + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(this)); System.IO.File.Move(temp, File, true); }
        finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
    }

    /// <summary>Puts a connection first among the recent ones, ten at most.</summary>
    public void RecordConnection(string server, string user)
    {
        RecentConnections.RemoveAll(c => c.Server == server && c.User == user);
        RecentConnections.Insert(0, new(user + " @ " + new Uri(server).Authority, server, user));
        if (RecentConnections.Count > 10) RecentConnections.RemoveRange(10, RecentConnections.Count - 10);
    }

    /// <summary>Adds a favorite, or replaces original; the address is checked and normalized as Api does.</summary>
    public void SaveFavorite(FavoriteConnection favorite, FavoriteConnection? original)
    {
        if (string.IsNullOrWhiteSpace(favorite.Name) || string.IsNullOrWhiteSpace(favorite.User)) throw new ArgumentException("Enter a name and a user.");
        favorite = favorite with { Name = favorite.Name.Trim(), Server = PasswordRecovery.NormalizeServerAddress(favorite.Server), User = favorite.User.Trim() };
        var at = original is null ? -1 : FavoriteConnections.IndexOf(original);
        if (at < 0) FavoriteConnections.Add(favorite); else FavoriteConnections[at] = favorite;
        Save();
    }

    /// <summary>The folder that Browse starts in: Documents\Mirara.</summary>
    public static string WorkspaceBrowseRoot() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Mirara");

    /// <summary>The suggested project folder for a new workspace.</summary>
    public static string DefaultWorkspaceRoot(string workspace) => Path.Combine(WorkspaceBrowseRoot(), workspace);

    /// <summary>Whether typed text may go into a folder path.</summary>
    public static bool AllowedFolderText(string text) => text.IndexOfAny([.. Path.GetInvalidPathChars(), '*', '?', '"', '<', '>', '|']) < 0;
}
