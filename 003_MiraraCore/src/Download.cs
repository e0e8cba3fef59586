namespace Mirara.Core;

/// <summary>
/// Record equality compares Bytes by array reference, not by contents.
/// </summary>
public record Download(int Revision, string Hash, bool Deleted, byte[]? Bytes);
