/*
 * Builds a throwaway directory tree in the shape of a Space Engineers dedicated server for tests,
 * and deletes it again on Dispose. The constructor lays down DedicatedServer64 with two empty
 * DLLs, the shipped Star System scenario under Content/CustomWorlds, and
 * Instance/SpaceEngineers-Dedicated.cfg. Only when withSave is true does it also write
 * Instance/Saves/Alpha and point LoadWorld at it. Scenario and save are built from the same
 * Checkpoint and WorldConfig templates and differ only in their session name, so a test can tell
 * which copy it is reading. Every path hangs off Root, which exists before the constructor body
 * runs.
 */
namespace Ignite.Game.SpaceEngineers.Tests;

/// <summary>
/// A temporary folder laid out as a Space Engineers dedicated server, with its files in the shapes
/// the game writes: SpaceEngineers-Dedicated.cfg, a save's Sandbox.sbc and Sandbox_config.sbc, and a
/// shipped scenario. Ann's Steam id is in the save; Bob's is only there hashed, and on the admin list.
/// </summary>
internal sealed class SeFolder : IDisposable
{
    /// <summary>
    /// Kept as decimal strings; Bob is also run through ulong.Parse when a checkpoint is built, so
    /// both must stay valid unsigned 64-bit numbers.
    /// </summary>
    public const string Ann = "76561198000000001", Bob = "76561198000000002";

    /// <summary>
    /// Without a save, LoadWorld is written empty and no Saves folder is created at all.
    /// </summary>
    public SeFolder(bool withSave)
    {
        Directory.CreateDirectory(Path.Combine(Root, "DedicatedServer64"));
        File.WriteAllText(Path.Combine(Root, "DedicatedServer64", "Sandbox.Game.dll"), "");
        File.WriteAllText(Path.Combine(Root, "DedicatedServer64", "VRage.Library.dll"), "");
        var scenario = Path.Combine(Root, "Content", "CustomWorlds", "Star System");
        // The scenario's session name is the literal {LOC:Star System}, against the save's plain
        // Alpha, which keeps the two checkpoints apart.
        Write(Path.Combine(scenario, "Sandbox.sbc"), Checkpoint("{LOC:Star System}"));
        Write(Path.Combine(scenario, "Sandbox_config.sbc"), WorldConfig("{LOC:Star System}"));
        // Written after the scenario and before any save; Write creates the Instance folder on the
        // way. Bob is the only administrator, and this config's MaxPlayers is 4.
        Write(Config, $"""
            <?xml version="1.0"?>
            <MyConfigDedicated xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
              <SessionSettings>
                <GameMode>Survival</GameMode>
                <InventorySizeMultiplier>3</InventorySizeMultiplier>
                <MaxPlayers>4</MaxPlayers>
              </SessionSettings>
              <LoadWorld>{(withSave ? World : "")}</LoadWorld>
              <ServerName>Test</ServerName>
              <ServerPort>27020</ServerPort>
              <IgnoreLastSession>false</IgnoreLastSession>
              <Administrators>
                <string>{Bob}</string>
              </Administrators>
              <Banned />
            </MyConfigDedicated>
            """);
        // Returns only after the config is written, so a save-less folder still has a complete
        // config file.
        if (!withSave) return;
        Write(Path.Combine(World, "Sandbox.sbc"), Checkpoint("Alpha"));
        Write(Path.Combine(World, "Sandbox_config.sbc"), WorldConfig("Alpha"));
    }

    /// <summary>
    /// A property initializer, so it runs before the constructor body and the directory exists
    /// before anything is written into it; each SeFolder gets its own uniquely named directory
    /// under the temp path.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("ignite-se-").FullName;
    /// <summary>
    /// These paths are recomputed on each read and create nothing; Instance only appears once Write
    /// puts the config inside it.
    /// </summary>
    public string Instance => Path.Combine(Root, "Instance");
    public string Config => Path.Combine(Instance, "SpaceEngineers-Dedicated.cfg");
    public string World => Path.Combine(Instance, "Saves", "Alpha");

    /// <summary>
    /// Creates any missing parent directories first, so deep paths such as the scenario's need one
    /// call; GetDirectoryName is only null for a root path, and every path here lies under Root.
    /// </summary>
    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>Ann (identity 144) founded MIN; Bob (155) is a member.</summary>
    private static string Checkpoint(string session) => $"""
        <?xml version="1.0"?>
        <MyObjectBuilder_Checkpoint xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
          <SessionName>{session}</SessionName>
          <Identities>
            <MyObjectBuilder_Identity><IdentityId>144</IdentityId><DisplayName>Ann</DisplayName></MyObjectBuilder_Identity>
            <MyObjectBuilder_Identity><IdentityId>155</IdentityId><DisplayName>Bob</DisplayName></MyObjectBuilder_Identity>
          </Identities>
          <AllPlayersData>
            <dictionary>
              <item>
                <Key><ClientId>{Ann}</ClientId><SerialId>0</SerialId></Key>
                <Value><DisplayName>Ann</DisplayName><IdentityId>144</IdentityId><PromoteLevel>None</PromoteLevel></Value>
              </item>
              <item>
                <Key><ClientId>0</ClientId><SerialId>0</SerialId><HashedId>{SteamIdHash.Of(ulong.Parse(Bob))}</HashedId></Key>
                <Value><DisplayName>Bob</DisplayName><IdentityId>155</IdentityId><PromoteLevel>Admin</PromoteLevel></Value>
              </item>
            </dictionary>
          </AllPlayersData>
          <Factions>
            <Factions>
              <MyObjectBuilder_Faction>
                <FactionId>900</FactionId><Tag>MIN</Tag><Name>Miners</Name><Description>Dig</Description>
                <Members>
                  <MyObjectBuilder_FactionMember><PlayerId>144</PlayerId><IsLeader>true</IsLeader><IsFounder>true</IsFounder></MyObjectBuilder_FactionMember>
                  <MyObjectBuilder_FactionMember><PlayerId>155</PlayerId><IsLeader>false</IsLeader><IsFounder>false</IsFounder></MyObjectBuilder_FactionMember>
                </Members>
                <JoinRequests />
                <FactionTypeString>PlayerMade</FactionTypeString>
              </MyObjectBuilder_Faction>
            </Factions>
            <Players>
              <dictionary>
                <item><Key>144</Key><Value>900</Value></item>
                <item><Key>155</Key><Value>900</Value></item>
              </dictionary>
            </Players>
          </Factions>
        </MyObjectBuilder_Checkpoint>
        """;

    /// <summary>
    /// Each world config lists one Steam mod, 111, and OnlineMode OFFLINE, whatever the session.
    /// </summary>
    private static string WorldConfig(string session) => $"""
        <?xml version="1.0"?>
        <MyObjectBuilder_WorldConfiguration xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
          <Settings><OnlineMode>OFFLINE</OnlineMode></Settings>
          <Mods>
            <ModItem FriendlyName="Old"><Name>111.sbm</Name><PublishedFileId>111</PublishedFileId><PublishedServiceName>Steam</PublishedServiceName></ModItem>
          </Mods>
          <SessionName>{session}</SessionName>
        </MyObjectBuilder_WorldConfiguration>
        """;

    /// <summary>
    /// Deletes the whole tree recursively, including anything added later, such as the Torch files
    /// a TorchFolder lays over the same Root.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, recursive: true);
}
