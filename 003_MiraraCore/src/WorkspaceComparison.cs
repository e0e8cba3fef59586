using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
namespace Mirara.Core;
/// <summary>A local file compared with its server head.</summary>
public record WorkspaceComparison(string Path, int Revision, string State, long LocalSize, long ServerSize, string LocalHash, string ServerHash);
public static class WorkspaceFolders
{
    /// <summary>Ensures a folder is safe for workspace management.</summary>
    public static string Validate(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root)) throw new IOException("Choose an absolute local folder path.");
        // Trailing separators are trimmed so the drive-root check and the ancestor walk compare
        // like with like; "C:\proj\" becomes "C:\proj".
        string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // After trimming, a drive root such as "C:\" becomes "C:", and "/" becomes "", so both
        // equal their own trimmed root and are refused.
        if (full == (Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar) ?? "")) throw new IOException("Choose a project folder, not the root of a drive.");
        LocalWorkspace.CheckAncestors(full);
        if (File.Exists(full)) throw new IOException("The local root must be a folder, not a file.");
        // Only ancestors are checked, so a folder that already holds .mirara itself passes and
        // can be reopened.
        for (string?parent = Path.GetDirectoryName(full); parent != null;parent = Path.GetDirectoryName(parent))
            if (Directory.Exists(Path.Combine(parent, ".mirara"))) throw new IOException("Choose a folder outside the existing workspace at " + parent);
        return full;
    }
    /// <summary>Reads and validates this client's own workspace metadata.</summary>
    public static Manifest Read(string root)
    {
        string file = Path.Combine(Validate(root), ".mirara", "workspace.json");
        LocalWorkspace.CheckAncestors(file);
        // A document holding only null deserializes to null and becomes an IOException, so Matches
        // reports false for it.
        return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(file), Api.Json) ?? throw new IOException("Invalid workspace metadata.");
    }
    /// <summary>Whether a folder already belongs to the given workspace identity.</summary>
    public static bool Matches(string root, string server, string user, string name, string repo)
    {
        // Any unreadable, missing or malformed metadata means "not this workspace" rather than an
        // error.
        try
        {
            var manifest = Read(root);
            return manifest.Server == server && manifest.User == user && manifest.Workspace == name && manifest.Repo == repo;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return false; }
    }
}
