using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mirara.Core;

/// <summary>Server connection carried by an update job.</summary>
public record UpdateConnection(string Server, string User, string Workspace);
/// <summary>Parameters passed to a post-exit desktop update process.</summary>
public record UpdateJob(string Target, string Archive, SignedDocument Manifest, int ParentProcess, string Server, UpdateConnection[]? Connections = null);

/// <summary>Base64 payload and its base64 publisher signature.</summary>
public record SignedDocument(string Payload, string Signature);
/// <summary>The signed release details; Expires and Published are Unix seconds.</summary>
public record DesktopRelease(string Version, string Kind, string Platform, string Channel, long Size, string Sha256, long Expires, long Published, string Notes = "");
/// <summary>Verifies and stages desktop app updates.</summary>
public static class ProductUpdates
{
    /// <summary>Where the desktop sends feedback.</summary>
    public const string FeedbackEndpoint = "https://accounts.mirara.com/api/feedback";
    /// <summary>Desktop package version of the current process/core.</summary>
    public static string Version => typeof(ProductUpdates).Assembly.GetName().Version!.ToString();

    /// <summary>Validates before reading the artifact. Cap prevents large manifest denial of service.</summary>
    public static DesktopRelease Verify(SignedDocument signed, string? publicKey = null)
    {
        // Both limits are checked on the base64 text before any decoding or RSA work, so oversized
        // input costs nothing to reject.
        if (signed.Payload.Length > 65536 || signed.Signature.Length > 2048) throw new IOException("Update metadata is too large.");
        // With no key given, the publisher key embedded in this assembly is used.
        if (publicKey == null) { using var stream = typeof(ProductUpdates).Assembly.GetManifestResourceStream("Mirara.Publisher.pem")!; using var reader = new StreamReader(stream); publicKey = reader.ReadToEnd(); }
        using var key = RSA.Create();
        key.ImportFromPem(publicKey);
        var data = Convert.FromBase64String(signed.Payload);
        // Cryptographic authorization precedes any attacker-controlled JSON parsing.
        if (!key.VerifyData(data, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new IOException("Update publisher signature is invalid.");
        var release = JsonSerializer.Deserialize<DesktopRelease>(data, Api.Json) ?? throw new IOException("Missing update details.");
        // Size must be 1 to 268435456 bytes (256 MiB), and the hash must be 64 hex characters (32
        // bytes). Published may run up to 5 minutes ahead to allow for clock skew, while Expires
        // must still be in the future.
        if (release.Kind != "desktop-update" || release.Platform != "windows-x64" || release.Channel != "preview" || !System.Version.TryParse(release.Version, out _) || release.Size is < 1 or > 268435456 || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit) || release.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() || release.Published > DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds()) throw new IOException("Update metadata is expired or incompatible.");
        return release;
    }
    /// <summary>True only when the signed version is higher than the running one.</summary>
    public static bool IsNewer(DesktopRelease release) => System.Version.Parse(release.Version) > System.Version.Parse(Version);
    /// <summary>Size and hash validation that is usable independently of the host UI.</summary>
    public static void VerifyArchive(string archive, DesktopRelease release)
    {
        using var stream = File.OpenRead(archive);
        // The length check runs first, so the file is hashed only when its size already matches.
        // ToHexString returns uppercase, which is why the comparison ignores case.
        if (stream.Length != release.Size || !Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Update download failed its integrity check.");
    }
    /// <summary>Extraction contains only app DLL/EXE files; extensions are intentionally not executed.</summary>
    public static string Extract(string archive, string destination, DesktopRelease release)
    {
        // The archive is re-hashed here, so extraction never runs on a file that was swapped after
        // an earlier check.
        VerifyArchive(archive, release); if (Directory.Exists(destination)) throw new IOException("Update staging folder must be new."); // Prevent ZIP path traversal and overwriting.
        using var zip = ZipFile.OpenRead(archive);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            // Declared uncompressed sizes add up across entries, and the running total is capped
            // at 536870912 bytes (512 MiB).
            total += entry.Length;
            // Install only the app surface; extensions and update metadata have separate lifecycle and UI contracts.
            if (entry.FullName != Path.GetFileName(entry.FullName) || entry.FullName.Contains(':') || entry.FullName.Contains('\\') || !names.Add(entry.FullName) || entry.FullName.EndsWith('.') || !(new[] { ".exe", ".dll" }.Contains(Path.GetExtension(entry.FullName).ToLowerInvariant())) || total > 536870912) throw new IOException("Unsafe update archive layout.");
        }
        // The name set ignores case, so any casing of the executable name passes.
        if (!names.Contains("Mirara.exe")) throw new IOException("Update archive has no desktop application.");
        // The folder is created only after every entry passes, so a rejected archive leaves
        // nothing behind.
        Directory.CreateDirectory(destination);
        foreach (var entry in zip.Entries) entry.ExtractToFile(Path.Combine(destination, entry.FullName), false);
        return destination;
    }
    /// <summary>Replaces a closed installation, retaining version-specific files not present in the package.</summary>
    public static string Install(string staged, string target)
    {
        target = Path.GetFullPath(target);
        if (target == Path.GetPathRoot(target) || !File.Exists(Path.Combine(target, "Mirara.exe"))) throw new IOException("Choose an existing Mirara application directory.");
        // Never follow an attacker- or user-selected link when creating/removing version-owned helper directories.
        for (var link = new DirectoryInfo(target); link != null; link = link.Parent) if (link.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Update target cannot use directory links.");
        // Held for the complete manifest transaction; a second updater fails closed rather than racing the same files.
        using var installationLock = new FileStream(Path.Combine(target, ".mirara-install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var files = Directory.GetFiles(staged);
        // Each file is opened exclusively and released at once, so a running copy fails here
        // before any backup exists.
        foreach (var file in files) { var live = Path.Combine(target, Path.GetFileName(file)); if (File.Exists(live)) { if (File.GetAttributes(live).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Update target contains a file link."); using var inUse = new FileStream(live, FileMode.Open, FileAccess.ReadWrite, FileShare.None); } }
        var backup = Path.Combine(target, ".mirara-update-backup-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(backup);
        var replaced = new List<string>();
        try
        {
            foreach (var file in files)
            {
                var name = Path.GetFileName(file); var live = Path.Combine(target, name);
                if (File.Exists(live)) File.Copy(live, Path.Combine(backup, name), false); // Backup is the rollback point.
                // The name is recorded before copying, so a copy that fails partway is still
                // rolled back.
                replaced.Add(name); File.Copy(file, live, true);
            }
        }
        catch
        {
            // A backup missing after a new first-copy failure is treated as a previously absent file instead of corrupting retained files.
            foreach (var name in replaced.AsEnumerable().Reverse()) { var live = Path.Combine(target, name); var previous = Path.Combine(backup, name); if (File.Exists(previous)) File.Copy(previous, live, true); else if (File.Exists(live)) File.Delete(live); }
            throw;
        }
        // The backup folder is returned and never deleted here, and files absent from the package
        // stay untouched.
        return backup;
    }
}
