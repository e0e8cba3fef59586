namespace Mirara.Core;

/// <summary>
/// Record equality compares Bytes by array reference, not by contents.
/// </summary>
public record Download(int Revision, string Hash, bool Deleted, byte[]? Bytes);

/// <summary>A downloaded file on disk; File is empty for a deletion.</summary>
public record DiskDownload(int Revision, string Hash, bool Deleted, string File);

/// <summary>Bytes of one transfer moved so far.</summary>
public record TransferProgress(string Path, long Completed, long Total);

/// <summary>A resumable upload session and the offset where the server wants data next.</summary>
public record UploadState(string Id, long Offset);
