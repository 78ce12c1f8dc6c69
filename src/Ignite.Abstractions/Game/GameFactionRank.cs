namespace Ignite.Game;

/// <summary>
///     A member's rank within a faction, lowest first.
/// </summary>
public enum GameFactionRank
{
    /// <summary>
    /// Declared lowest first, so comparing values orders ranks, e.g. Founder &gt; Member.
    /// </summary>
    Applicant,
    Member,
    Leader,
    Founder
}
