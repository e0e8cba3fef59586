/*
 * Immutable records with value equality carrying license status, a link code with URL and expiry,
 * and seat-allocation figures; trailing counts default to zero, so callers may omit them.
 */
namespace Mirara.Desktop {
    public record LicenseInfo(
        string ServerId,
        int ActiveUsers,
        int Seats,
        bool Linked,
        long Expires,
        string State,
        string Portal,
        string PairCode,
        bool WritePaused,
        int TotalUsers = 0,
        int UnlicensedUsers = 0
    );

    public record LicenseLink(string Code, string Url, int ExpiresIn);

    public record SeatManagement(
        string ServerId,
        int Version,
        int Allocation,
        int Reserved,
        int DesktopLimit,
        int Available,
        long ReleaseAfter,
        string Status,
        int AccountSeats = 0
    );
}
