namespace Ignite.Game;

/// <summary>The known players of the loaded world, for the player tools.</summary>
public sealed record GamePlayerDirectorySnapshot(IReadOnlyList<GameKnownPlayer> Players,
  GameDataSource Source,
  bool CanChange,
  string? Note = null,
  string? Unavailable = null)
{
  /// <summary>A snapshot with nothing in it, naming why.</summary>
  public static GamePlayerDirectorySnapshot None(string why) =>
    new([], GameDataSource.Save, CanChange: false, Note: null, Unavailable: why);
}

/// <summary>A change to one known player.</summary>
public sealed record GamePlayerChange(string Action, string PlayerId, string? Rank = null);

/// <summary>
/// Action names for GamePlayerChange.Action, kept as constants so callers share one spelling.
/// </summary>
public static class GamePlayerActions
{
  public const string Ban = "ban";
  public const string Unban = "unban";
  public const string Rank = "rank";

  /// <summary>
  /// Every action, in declaration order; a new constant must be added here too, or lists built from
  /// All will miss it.
  /// </summary>
  public static IReadOnlyList<string> All { get; } = [Ban, Unban, Rank];
}
