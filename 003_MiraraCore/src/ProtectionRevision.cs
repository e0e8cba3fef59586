/*
 * Immutable record of one numbered rule set, with its creation time, actor and description.
 */
namespace Mirara.Core;

public record ProtectionRevision(
    int Revision,
    DateTimeOffset CreatedAt,
    string Actor,
    string Description,
    ProtectionRule[] Rules);
