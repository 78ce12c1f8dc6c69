namespace Ignite.Game.Torch.Installation;

/// <summary>
/// Tracks where preparation is up to, as a checklist of the steps an install
/// will run.
/// </summary>
public sealed class TorchPreparation
{
    private readonly TorchStep[] _steps;
    /// <summary>
    /// -1 means no step has started yet, so every planned step shows as pending until the first one
    /// that is part of this plan is reported.
    /// </summary>
    private int _current = -1;

    public TorchPreparation(bool installTorch, bool installGame)
    {
        var planned = new List<TorchStep>();

        if (installTorch)
        {
            planned.Add(TorchStep.DownloadTorch);
        }

        if (installGame)
        {
            // These are added in the order they run, because Report marks steps as done or pending
            // by their position in _steps.
            planned.AddRange([TorchStep.SetUpSteamCmd, TorchStep.DownloadGame, TorchStep.CheckFiles, TorchStep.InstallFiles]);
        }

        _steps = [.. planned];
    }

    public static string Label(TorchStep step) => step switch
    {
        TorchStep.DownloadTorch => "Download Torch",
        TorchStep.SetUpSteamCmd => "Set up steamcmd",
        TorchStep.DownloadGame => "Download the dedicated server",
        TorchStep.CheckFiles => "Check the files",
        TorchStep.InstallFiles => "Install the files",
        _ => step.ToString(),
    };

    /// <summary>One progress line as a checklist, with <paramref name="step"/> where steamcmd said what it is doing.</summary>
    public GameProgress Report(TorchStep? step, GameProgress progress)
    {
        // A step that is not in the plan, or no step at all, leaves the checklist where it was.
        if (step is { } known && Array.IndexOf(_steps, known) is var index and >= 0)
        {
            _current = index;
        }

        // When nothing is planned, the progress passes through without a checklist rather than
        // with an empty one.
        return _steps.Length is 0 ? progress : progress with
        {
            Steps = [.. _steps.Select((it, i) => new GameProgressStep(Label(it), i < _current ? GameProgressStepState.Done : i == _current ? GameProgressStepState.Current : GameProgressStepState.Pending))],
        };
    }
}
