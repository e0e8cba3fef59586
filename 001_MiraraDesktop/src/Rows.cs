using Mirara.Core;

namespace Mirara.Desktop;

/// <summary>One file row of the pending changelist grid; File is the workspace row, when the file is in one.</summary>
public sealed record PendingFileRow(string Path, string Action, string State, LocalFile? File)
{
    /// <summary>The grid's Select check box.</summary>
    public bool Selected { get; set; }
}

/// <summary>One workspace of the "My workspaces" list.</summary>
public sealed record WorkspaceRow(string Name, string Repository, string State, string LocalFolder, string Computer, bool LocalAvailable, bool HideByDefault, string Search)
{
    public bool Test => HideByDefault;
    /// <summary>The local folder known on this computer, or null.</summary>
    public string? KnownRoot => LocalAvailable ? LocalFolder : null;
}
