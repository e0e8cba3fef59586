/*
 * Immutable access rule naming a subject, repo, path, role and comment.
 */
using System.Text.Json.Serialization;

namespace Mirara.Core;

public record ProtectionRule(
    [property: JsonPropertyName("subject_type")] string SubjectType,
    string Subject,
    string Repo,
    string Path,
    string Role,
    string Comment);
