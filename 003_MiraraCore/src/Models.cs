/*
 * Repository policy: file type rules matched by pattern, and whether a description is required,
 * read from require_description.
 */
using System.Text.Json.Serialization;

namespace Mirara.Core;

public sealed record TypeRule(string Pattern, string Type, bool Exclusive);

public sealed record RepositoryPolicy(TypeRule[] Typemap, [property: JsonPropertyName("require_description")] bool RequireDescription);
