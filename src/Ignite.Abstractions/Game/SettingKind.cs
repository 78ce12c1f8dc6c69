namespace Ignite.Game;

/// <summary>
///     The type of a setting of a game's server configuration.
/// </summary>
public enum SettingKind
{
    /// <summary>
    ///     A boolean setting.
    /// </summary>
    Boolean,

    /// <summary>
    ///     A text setting.
    /// </summary>
    Text,

    /// <summary>
    ///     A whole number setting.
    /// </summary>
    Integer,

    /// <summary>
    ///     A setting whose value is one of a fixed set of options.
    /// </summary>
    Choice,

    /// <summary>
    ///     A file-system path setting.
    /// </summary>
    Path,

    /// <summary>
    ///     A number setting.
    /// </summary>
    Number
}
