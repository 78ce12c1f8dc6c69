// Stand-in for Torch's Torch.API.dll (Torch cannot be had here): the session, Torch's view of one loaded world.
// Only the members the Ignite bridge plugin and the stand-in Torch use.
using Torch.API.Managers;

namespace Torch.API.Session
{
    public enum TorchSessionState
    {
        Loading,
        Loaded,
        Unloading,
        Unloaded
    }

    public delegate void TorchSessionStateChangedDel(ITorchSession session, TorchSessionState newState);

    /// <summary>One loaded world, with the managers that live as long as it does (players, chat, commands).</summary>
    public interface ITorchSession
    {
        IDependencyManager Managers { get; }
    }

    public interface ITorchSessionManager : IManager
    {
        ITorchSession CurrentSession { get; }

        event TorchSessionStateChangedDel SessionStateChanged;
    }

    public enum GameSaveResult
    {
        Success,
        GameNotReady,
        FailedToTakeSnapshot,
        FailedToSaveToDisk
    }
}
