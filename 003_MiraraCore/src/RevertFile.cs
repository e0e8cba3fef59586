namespace Mirara.Core;

/// <summary>Per-file state for a pending revert change.</summary>
public record RevertFile(string Path, string Action, string Hash, bool Exists, Baseline Baseline,
    string Pending, ChangeFile Entry, FileLock Lock, bool Unchanged, string Problem);
