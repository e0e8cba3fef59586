namespace Mirara.Core;

/// <summary>A page of history entries; HasMore tells whether further entries follow.</summary>
public record SelectionHistory(HistoryEntry[] Entries, bool HasMore);
