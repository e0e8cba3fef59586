using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Mirara.Core;

/// <summary>The server's sign-in policy; LifetimeHours 0 means a ticket never expires.</summary>
public record SessionPolicy(int Version, int LifetimeHours, bool AllowSavedSignIn);

/// <summary>
/// Saved session tickets, keyed by server address and user, shared by every Mirara process of this
/// user. Windows Credential Manager holds them on Windows; elsewhere a file under the local
/// application data that only its owner can read. Only the bearer token is stored.
/// </summary>
public static class SessionTickets
{
    static string Target(string address, string user) => "Mirara:" + address + "|" + user;

    public static void Save(string address, string user, string token)
    {
        if (OperatingSystem.IsWindows()) { WriteCredential(Target(address, user), token); return; }
        var file = TicketFile(address, user);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                stream.Write(Encoding.UTF8.GetBytes(token));
            File.Move(temp, file, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static string? Load(string address, string user)
    {
        if (OperatingSystem.IsWindows()) return ReadCredential(Target(address, user));
        var file = TicketFile(address, user);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    /// <summary>Removes the saved ticket only while it still equals token, so a stale process
    /// never deletes a newer sign-in.</summary>
    public static void Forget(string address, string user, string token)
    {
        if (Load(address, user) != token) return;
        if (OperatingSystem.IsWindows()) CredDeleteW(Target(address, user), 1, 0);
        else File.Delete(TicketFile(address, user));
    }

    static string TicketFile(string address, string user) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Mirara", "tickets", Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Target(address, user)))));

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Credential
    {
        public int Flags, Type; public string TargetName; public string? Comment; public long LastWritten;
        public int BlobSize; public IntPtr Blob; public int Persist, AttributeCount; public IntPtr Attributes;
        public string? TargetAlias, UserName;
    }
    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CredWriteW(ref Credential credential, int flags);
    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CredReadW(string target, int type, int flags, out IntPtr credential);
    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CredDeleteW(string target, int type, int flags);
    [DllImport("advapi32")] static extern void CredFree(IntPtr buffer);

    static void WriteCredential(string target, string token)
    {
        var blob = Encoding.UTF8.GetBytes(token);
        var pointer = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, pointer, blob.Length);
            // Type 1 is a generic credential; Persist 2 keeps it for this Windows user across sign-ins.
            var credential = new Credential { Type = 1, TargetName = target, BlobSize = blob.Length, Blob = pointer, Persist = 2, UserName = "Mirara" };
            if (!CredWriteW(ref credential, 0)) throw new IOException("Windows Credential Manager refused the session ticket.");
        }
        finally { Marshal.FreeHGlobal(pointer); }
    }

    static string? ReadCredential(string target)
    {
        if (!CredReadW(target, 1, 0, out var pointer)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            var blob = new byte[credential.BlobSize];
            Marshal.Copy(credential.Blob, blob, 0, blob.Length);
            return Encoding.UTF8.GetString(blob);
        }
        finally { CredFree(pointer); }
    }
}
