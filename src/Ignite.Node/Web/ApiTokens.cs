/*
 * Issues and checks API tokens. Create formats a random secret as "ign_", an eight-character
 * prefix, "_" and the rest, and returns the token once beside a config holding only the prefix, a
 * random salt and a PBKDF2-SHA256 hash. Verify reads the prefix back from a presented token,
 * rehashes it with each same-prefix entry's salt and compares in fixed time, so both need the same
 * iteration count.
 */
using System.Security.Cryptography;
using Ignite.Node.Configuration;

namespace Ignite.Node.Web;

/// <summary>Hash, never store — tokens are kept only as salted PBKDF2 hashes.</summary>
public static class ApiTokens
{
    /// <summary>
    /// Twenty-four secret bytes encode to exactly 32 base64url characters with no padding, so 8
    /// form the prefix and 24 follow it.
    /// </summary>
    private const int SaltBytes = 16, HashBytes = 32, Iterations = 210_000, SecretBytes = 24;
    private const int PrefixLength = 8;

    public static (string Token, ApiTokenConfig Config) Create(string name, string role,
        DateTimeOffset? expiresAt = null)
    {
        var secret = RandomNumberGenerator.GetBytes(SecretBytes);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);

        var encoded = Base64UrlEncode(secret);
        var prefix = encoded[..PrefixLength];
        var token = "ign_" + prefix + "_" + encoded[PrefixLength..];
        var hash = Rfc2898DeriveBytes.Pbkdf2(token, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);

        return (token, new ApiTokenConfig
        {
            Name = name,
            Prefix = prefix,
            Hash = Convert.ToBase64String(hash),
            Salt = Convert.ToBase64String(salt),
            Role = role,
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = expiresAt,
        });
    }

    public static ApiTokenConfig? Verify(IReadOnlyList<ApiTokenConfig> tokens, string presented)
    {
        if (string.IsNullOrWhiteSpace(presented)) return null;
        var prefix = ExtractPrefix(presented);

        ApiTokenConfig? match = null;
        foreach (var token in tokens)
        {
            // Only entries with the same prefix pay for the slow hash, and entries with unreadable
            // base64 are skipped.
            if (!string.Equals(token.Prefix, prefix, StringComparison.Ordinal)) continue;

            byte[] salt, hash;
            try { salt = Convert.FromBase64String(token.Salt); hash = Convert.FromBase64String(token.Hash); }
            catch (FormatException) { continue; }

            var check = Rfc2898DeriveBytes.Pbkdf2(presented, salt, Iterations,
                HashAlgorithmName.SHA256, hash.Length);
            // The loop does not stop at a match, so among duplicates the last matching entry wins.
            if (CryptographicOperations.FixedTimeEquals(check, hash)) match = token;
        }

        // An expired match gives null, and an entry without ExpiresAt never expires.
        return match is { ExpiresAt: { } t } && t < DateTimeOffset.UtcNow ? null : match;
    }

    // The prefix is a fixed-length slice of base64url, which may itself contain '_'.
    private static string? ExtractPrefix(string presented) =>
        presented.Length > 4 + PrefixLength && presented.StartsWith("ign_", StringComparison.Ordinal)
            && presented[4 + PrefixLength] == '_'
            ? presented.Substring(4, PrefixLength)
            : null;

    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
