/*
 * Checks RustProtocol's readers on answers shaped like real console and log output.
 * ReadsWhatTheConsoleAnswers flattens each parsed result into one string, or none when the reader
 * returns null, so the third argument of each case states the whole expected reading. Now is the
 * fixed clock the readers use to turn relative times into timestamps.
 */
namespace Ignite.Game.Rust.Tests;

/// <summary>Reading what Rust's console and log say, in the formats real servers write.</summary>
public sealed class RustProtocolTests
{
    /// <summary>
    /// Fixed at 12:00:00 UTC, so a player connected for 90 seconds joined at 11:58:30.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 12, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Framerate 62.5 reads as a tick time of 16 ms, since 1000 / 62.5 = 16. A plain-text error
    /// answer yields no info. UserId is accepted both as a JSON number and as a string. Channel 1
    /// is named Team, while channel 0 has an empty channel name, hence the two spaces before the
    /// id.
    /// </summary>
    [Theory]
    [InlineData("serverinfo",
        """{"Hostname":"My Rust Server","MaxPlayers":100,"Players":1,"Queued":0,"Joining":0,"ReservedSlots":0,"EntityCount":123456,"GameTime":"12/10/2024 09:35:11","Uptime":3600,"Map":"Procedural Map","Framerate":62.5,"Memory":5120,"MemoryUsageSystem":8000,"Collections":12,"NetworkIn":1000,"NetworkOut":2000,"Restarting":false,"SaveCreatedTime":"2024-12-10T08:35:11","Version":2560,"Protocol":"2560.239.1"}""",
        "Procedural Map, 100 max, 16 ms, 123456 entities, version 2560")]
    [InlineData("serverinfo", "Command 'serverinfo' not found", "none")]
    [InlineData("playerlist",
        """[{"SteamID":"76561198000000001","OwnerSteamID":"0","DisplayName":"Alice","Ping":42,"Address":"203.0.113.5:51234","ConnectedSeconds":90,"VoiationLevel":0.0,"CurrentLevel":0.0,"UnspentXp":0.0,"Health":87.5}]""",
        "76561198000000001 Alice 42 ms since 11:58:30")]
    [InlineData("chat",
        """{"Channel":1,"Message":"to my team","UserId":76561198000000001,"Username":"Alice","Color":"#5af","Time":1700000000}""",
        "faction Team 76561198000000001 Alice: to my team")]
    [InlineData("chat",
        """{"Channel":0,"Message":"hello","UserId":"0","Username":"SERVER","Color":"#eee","Time":1700000000}""",
        "global  0 SERVER: hello")]
    public void ReadsWhatTheConsoleAnswers(string kind, string answer, string expected)
    {
        // Each result is formatted into one string, so a single comparison checks several fields
        // at once.
        var read = kind switch
        {
            "serverinfo" => RustProtocol.ReadServerInfo(answer) is { } info
                ? $"{info.Extras()["map"]}, {info.MaxPlayers} max, {info.TickTimeMs} ms, {info.Extras()["entities"]} entities, version {info.Extras()["version"]}"
                : "none",
            "playerlist" => string.Join("; ", RustProtocol.ReadPlayers(answer, Now)
                .Select(p => $"{p.PlatformId} {p.Name} {p.PingMs} ms since {p.JoinedAt:HH:mm:ss}")),
            _ => RustProtocol.ReadChat(answer, Now) is { } chat
                ? $"{chat.Channel} {chat.ChannelName} {chat.AuthorPlatformId} {chat.AuthorName}: {chat.Message}"
                : "none",
        };

        Assert.Equal(expected, read);
    }

    /// <summary>
    /// The level comes from the line's text: an Oxide [Error] or [Warning] tag sets Error or
    /// Warning, the NullReferenceException line reads as Error, and the others are Info. Only the
    /// startup line marks the server as ready.
    /// </summary>
    [Theory]
    [InlineData("Server startup complete", GameLogLevel.Info, true)]
    [InlineData("127.0.0.1:51234/76561198000000001/Alice joined [windows/76561198000000001]", GameLogLevel.Info, false)]
    [InlineData("NullReferenceException: Object reference not set to an instance of an object", GameLogLevel.Error, false)]
    [InlineData("[Oxide] 12:00 [Error] Error while compiling: Kits.cs(12,5): error CS1002: ; expected", GameLogLevel.Error, false)]
    [InlineData("[Oxide] 12:00 [Warning] Calling hook OnPlayerInit resulted in a conflict", GameLogLevel.Warning, false)]
    public void ReadsLogLines(string line, GameLogLevel level, bool startupComplete)
    {
        Assert.Equal(level, RustProtocol.LevelOf(line));
        Assert.Equal(startupComplete, RustProtocol.IsStartupComplete(line));
    }

    [Fact]
    public void KeepsConsoleArgumentsInTheirPlace()
    {
        // Quote wraps the argument in double quotes, escapes the inner quotes and the backslash,
        // and turns the newline into a space, so quit stays inside the same argument instead of
        // starting a line of its own.
        Assert.Equal("\"a \\\"quoted\\\" \\\\ line quit\"", RustProtocol.Quote("a \"quoted\" \\ line\nquit"));
        // SteamId drops the steam: prefix and returns the bare digits.
        Assert.Equal("76561198000000001", RustProtocol.SteamId("steam:76561198000000001"));
        // Anything after the id, here a semicolon and another command, makes it throw
        // ArgumentException instead of passing through.
        Assert.Throws<ArgumentException>(() => RustProtocol.SteamId("76561198000000001; quit"));
    }
}
