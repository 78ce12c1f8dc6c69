namespace Ignite.Game;

/// <summary>
///     Player roster with host-managed rank assignment.
/// </summary>
public interface IGamePlayerDirectory
{
    /// <summary>
    ///     Ranks assignable through the host, lowest first.
    /// </summary>
    IReadOnlyList<string> Ranks { get; }

    /// <summary>
    /// Assignable rank names come from Ranks, lowest first; ApplyAsync returns refusals as status
    /// text rather than failing.
    /// </summary>
    Task<GamePlayerDirectorySnapshot> ListAsync( CancellationToken ct = default );

    /// <summary>
    ///     Assigns or removes a rank; the status text is what an
    ///     administrator sees as the server's answer.
    /// </summary>
    Task<string> ApplyAsync( GamePlayerChange change, CancellationToken ct = default );
}
