/*
 * Six game update phases as constant lowercase strings; being const, their values are inlined into
 * calling code.
 */
namespace Ignite.Core.Updates;

public static class GameUpdatePhases
{
    public const string Checking = "checking";
    public const string Warning = "warning";
    public const string Stopping = "stopping";
    public const string BackingUp = "backing up";
    public const string Updating = "updating";
    public const string Starting = "starting";
}
