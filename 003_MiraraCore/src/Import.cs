namespace Mirara.Core;

using System.Text.Json;

/// <summary>One local file that could not be represented as an annotation.</summary>
public record ImportIssue(string Path, string Reason);

/// <summary>Result of importing files the server did not know about, as deleted revisions.</summary>
public record ImportResult(string[] Added, ImportIssue[] Skipped);
