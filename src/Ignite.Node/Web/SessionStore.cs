using System.Collections.Concurrent;
using System.Security.Cryptography;
using Ignite.Node.Configuration;

namespace Ignite.Node.Web;

/// <summary>
/// The web UI's signed-in sessions, in memory: a random id per sign-in, naming the user, that lasts
/// <see cref="WebConfig.SessionHours"/>. A restart of the node signs everyone out.
/// </summary>
public sealed class SessionStore(NodeConfig config)
{
    /// <summary>
    /// Ids are matched exactly, so a lower-cased copy of an id is not found.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    /// <summary>Starts a session for <paramref name="userName"/> and returns its id.</summary>
    public string Create(string userName)
    {
        // 32 random bytes give a 64-character upper-case hex id.
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // A SessionHours of zero or less still gives a one-hour session.
        _sessions[id] = new Session(userName, DateTimeOffset.UtcNow.AddHours(Math.Max(1, config.Web.SessionHours)));
        return id;
    }

    /// <summary>The user a session id is for, or null where it is unknown or has run out.</summary>
    public string? Find(string id)
    {
        if (!_sessions.TryGetValue(id, out var session))
            return null;
        if (session.ExpiresAt > DateTimeOffset.UtcNow)
            return session.UserName;

        // Expired sessions are removed only when looked up; ones never looked up again stay in
        // memory until restart.
        _sessions.TryRemove(id, out _);
        return null;
    }

    /// <summary>
    /// An unknown id is ignored.
    /// </summary>
    public void Revoke(string id) => _sessions.TryRemove(id, out _);

    private sealed record Session(string UserName, DateTimeOffset ExpiresAt);
}
