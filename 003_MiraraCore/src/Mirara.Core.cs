/*
 * Keeps an in-memory activity log that holds only the newest 500 entries and renders them as text
 * filtered by level and search term. It also defines administration records, some of which derive
 * display values such as membership labels and expiry text.
 */
namespace Mirara.Core;

public record LogEntry(DateTimeOffset Time, LogLevel Level, string Text);

public sealed class ActivityLog
{
    readonly List<LogEntry> entries = [];

    public IReadOnlyList<LogEntry> Entries => entries;

    public void Add(LogLevel level, string text)
    {
        entries.Add(new LogEntry(DateTimeOffset.Now, level, text));
        // Drops the oldest entries so at most 500 remain; adding a 501st removes one from the
        // front.
        if (entries.Count > 500) entries.RemoveRange(0, entries.Count - 500);
    }

    /// <summary>
    /// Messages logged without a level are recorded as warnings.
    /// </summary>
    public void Add(string text) => Add(LogLevel.Warning, text);

    public void Clear() => entries.Clear();

    public string Render(ISet<LogLevel> levels, string search = "") => string.Join(
        Environment.NewLine,
        entries
            .Where(e => levels.Contains(e.Level) && (search == "" || e.Text.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .Select(e => $"{e.Time:HH:mm:ss}  [{e.Level}] {e.Text}"));

    public override string ToString() => Render(Enum.GetValues<LogLevel>().ToHashSet());
}

public record RoleGrant(string Repo, string User, string Role);
public record AdminRepository(string Name, int Files, int Workspaces, int PendingChanges);

public record AdminGroup(string Name, string Description, string[] Members, Dictionary<string, string> Grants, bool AllUsers = false)
{
    public int MemberCount => Members.Length;

    public string Membership => AllUsers ? "All signed-in users" : MemberCount.ToString();

    public int RepositoryCount => Grants.Count;
}

public record AdminSession(string User, int Count, DateTimeOffset Expires)
{
    /// <summary>
    /// A year of 9999 or later shows as no expiry.
    /// </summary>
    public string Expiry => Expires.Year >= 9999 ? "No expiry" : Expires.ToLocalTime().ToString("g");
}

public record AdminWorkspace(string Name, string Repo, string Owner, string Host, string Root, int Pending);
