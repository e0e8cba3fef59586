/*
 * Storage figures in bytes, with percentages derived from them.
 */
namespace Mirara.Core;

public record StorageUsage(ulong TotalBytes, ulong UsedBytes, ulong FreeBytes, ulong AvailableBytes)
{
    public double UsedPercent => TotalBytes != 0 ? 100.0 * UsedBytes / TotalBytes : 0;
    /// <summary>
    /// Counts space not available, e.g. total 1000 with 250 available gives 75; returns 0 when
    /// total is 0.
    /// </summary>
    public double UnavailablePercent
        => TotalBytes != 0
        ? 100.0 * (TotalBytes - AvailableBytes) / TotalBytes
        : 0;
}
