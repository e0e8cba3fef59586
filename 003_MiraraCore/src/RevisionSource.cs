namespace Mirara.Core;

/// <summary>Identifies an exact stored file revision so callers can show or save its bytes.</summary>
public record RevisionSource(string Repo, string Path, int Revision, string Kind);
