namespace Mirara.Core;

/// <summary>A new recovery key and when it stops working.</summary>
public record CreatedRecoveryKey(string Key, DateTimeOffset ExpiresAt);

/// <summary>Resets a forgotten password with a recovery key, without signing in.</summary>
public static class PasswordRecovery
{
    /// <summary>The address in the form Api keys session tickets by.</summary>
    public static string NormalizeServerAddress(string address)
    {
        using var api = new Api(address.Trim());
        return api.Address;
    }

    public static async Task RecoverPassword(string address, string user, string recoveryKey, string newPassword)
    {
        using var api = new Api(address);
        await api.Command(HttpMethod.Post, "v1/auth/recover", new { username = user, recovery_key = recoveryKey, new_password = newPassword });
    }
}
