using System.Net;
using Ignite.Node.Configuration;
using Ignite.Security;

namespace Ignite.Node.Web;

/// <summary>Who a web request comes from, and the role it acts with.</summary>
/// <param name="MustChangePassword">A user set up with a password to replace, who may do nothing else until then.</param>
public sealed record WebCaller(string Name, Role Role, bool MustChangePassword = false);

/// <summary>
/// Tells who a web API request is from: an API token (<c>Authorization: Bearer ign_…</c>), a signed-in
/// user's session cookie, or, where the config allows it and the node and the caller are both on
/// loopback, the machine's own owner without signing in. Anything else is nobody.
/// </summary>
public sealed class NodeAuthenticator(NodeConfig config, SessionStore sessions)
{
    /// <summary>
    /// The cookie that carries the session id created at sign-in.
    /// </summary>
    public const string SessionCookie = "ignite_session";

    /// <summary>The caller, or null where the request proves nobody.</summary>
    public WebCaller? Authenticate(HttpContext http)
    {
        var authorization = http.Request.Headers.Authorization.ToString();
        // The scheme is matched case-insensitively. Once a Bearer header is present, the request
        // never falls through to the cookie or loopback checks.
        if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // A token that is sent and wrong is refused, never taken for an anonymous caller.
            return ApiTokens.Verify(config.Web.ApiTokens, authorization["Bearer ".Length..].Trim()) is { } token
                ? new WebCaller("token:" + token.Name, RoleNamed(token.Role))
                : null;
        }

        // A session whose user has since been removed from the config proves nothing. The request
        // then goes on to the loopback check.
        if (http.Request.Cookies.TryGetValue(SessionCookie, out var session)
            && sessions.Find(session) is { } name
            && FindUser(name) is { } user)
        {
            return new WebCaller(user.Name, RoleNamed(user.Role), user.MustChangePassword);
        }

        // The anonymous owner needs all three: the config flag, a bind address that is literally
        // loopback, and a loopback remote address. Binding to any other address refuses it even to
        // local callers.
        return config.Web.AllowAnonymousLoopback
               && config.Web.BindAddress is "127.0.0.1" or "::1" or "localhost"
               && http.Connection.RemoteIpAddress is { } remote && IPAddress.IsLoopback(remote)
            ? new WebCaller("local", Role.Owner)
            : null;
    }

    /// <summary>Checks a user's password and starts a session; null where the name or password is wrong.</summary>
    public string? SignIn(string name, string password) =>
        FindUser(name) is { } user && NodeUsers.Verify(user, password) ? sessions.Create(user.Name) : null;

    /// <summary>
    /// Names match case-insensitively. If two users differ only in case, the first one wins.
    /// </summary>
    public NodeUserConfig? FindUser(string name) =>
        config.Web.Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The role a user or token names; a name the node does not know grants nothing.</summary>
    private static Role RoleNamed(string name) =>
        new[] { Role.Owner, Role.Viewer }.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? new Role(name, new HashSet<string>());
}
