namespace Ignite.Game;

/// <summary>
///   The settings the API allows set, with their current values and what each means, for the settings
///   view.
/// </summary>
/// <param name="Schema">What each editable setting is, with its description.</param>
/// <param name="Values">The value each holds.</param>
/// <param name="Unavailable">Why nothing is shown, when the world is not loaded.</param>
/// <param name="Location">Where the settings live.</param>
/// <param name="Unsupported">How many settings in the file the API does not support.</param>
public sealed record GameSettingsView(IReadOnlyList<SettingDefinition> Schema,
  IReadOnlyDictionary<string, string> Values,
  string? Unavailable = null,
  string? Location = null,
  int Unsupported = 0)
{
  /// <summary>
  /// Schema and Values are empty rather than null, so callers can iterate without checks;
  /// Unsupported stays 0, and location can still say where the settings live.
  /// </summary>
  public static GameSettingsView None(string why, string? location = null) => new([], new Dictionary<string, string>(), why, location);
}
