/*
 * Describes one game port, whether it uses UDP, its purpose and a probe kind, with no probe by
 * default.
 */
namespace Ignite.Game;

public sealed record GameEndpoint(
    int Port,
    bool Udp,
    string Purpose,
    GameEndpointProbe Probe = GameEndpointProbe.None);
