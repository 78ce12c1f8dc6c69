/*
 * Keeps web users' passwords as a Base64 salt and PBKDF2-SHA256 hash on the user config: Create
 * stamps a new user and passes it to SetPassword, and Verify rederives the hash from the stored
 * salt and compares in fixed time.
 */
using System.Security.Cryptography;
using Ignite.Node.Configuration;

namespace Ignite.Node.Web;

/// <summary>The web UI's users: passwords kept only as salted PBKDF2 hashes, as <see cref="ApiTokens"/> keeps tokens.</summary>
public static class NodeUsers
{
    private const int SaltBytes = 16, HashBytes = 32, Iterations = 210_000;

    /// <summary>A random password to hand to a new user once.</summary>
    public static string GeneratePassword() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(12)).Replace('+', '-').Replace('/', '_');

    public static NodeUserConfig Create(string name, string password, string role)
    {
        var user = new NodeUserConfig { Name = name, Role = role, CreatedAt = DateTimeOffset.UtcNow };
        SetPassword(user, password);
        return user;
    }

    public static void SetPassword(NodeUserConfig user, string password)
    {
        // A fresh salt on every set, so the same password stored twice gives different hashes.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        user.Salt = Convert.ToBase64String(salt);
        user.Hash = Convert.ToBase64String(
            Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes));
    }

    public static bool Verify(NodeUserConfig user, string password)
    {
        byte[] salt, hash;
        // A salt or hash that is not valid Base64 counts as a wrong password rather than an error.
        try { salt = Convert.FromBase64String(user.Salt); hash = Convert.FromBase64String(user.Hash); }
        catch (FormatException) { return false; }

        // Derives as many bytes as the stored hash holds, so both sides of the comparison are the
        // same length.
        var check = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, hash.Length);
        return hash.Length > 0 && CryptographicOperations.FixedTimeEquals(check, hash);
    }
}
