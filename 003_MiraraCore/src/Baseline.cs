/*
 * Immutable record holding a revision number, a content hash and a deletion flag.
 */
namespace Mirara.Core;

public record Baseline(
    int Revision,
    string Hash,
    bool Deleted);
