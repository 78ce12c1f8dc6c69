namespace Ignite.Game.Rust;

/// <summary>
/// What the server's install folder needs.
/// </summary>
internal enum RustInstallNeed
{
    /// <summary>
    /// The install folder needs nothing; also the enum's default value.
    /// </summary>
    None,

    /// <summary>
    /// The server has not been installed yet.
    /// </summary>
    Install,

    /// <summary>
    /// Files an install placed are missing.
    /// </summary>
    Missing,
}
