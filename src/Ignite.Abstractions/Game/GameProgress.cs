namespace Ignite.Game;

/// <summary>
/// The progress a game reports while it's busy: a free-form activity line, optionally a
/// determinate percentage and/or a visual checklist the UI can render.
/// </summary>
public sealed record GameProgress(
    string Activity,
    double? Percent = null,
    IReadOnlyList<GameProgressStep>? Steps = null);

/// <summary>One step of an in-flight activity's visual checklist — see <see cref="GameProgress.Steps"/>.</summary>
public sealed record GameProgressStep(string Label, GameProgressStepState State);
