using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// The charts an amplitude-scale dialog scope resolved to, with their shared unit and rendered
/// ranges; a target carrying an error is invalid and lists no rows.
/// </summary>
public sealed record AmplitudeScaleTarget(
    IReadOnlyList<PresentationItemId> RowIds,
    string Label,
    string Unit,
    AmplitudeRange? AutomaticRange,
    AmplitudeRange? EffectiveRange,
    bool AllAutomatic,
    string? Error = null)
{
    public bool IsValid => Error is null;
}

/// <summary>
/// The ranges the waveform last rendered per presentation row: the automatic fit and the range in
/// effect, handed to the amplitude-scale dialog.
/// </summary>
public sealed record AmplitudeScaleDialogContext(
    IReadOnlyDictionary<PresentationItemId, AmplitudeRange> AutomaticRanges,
    IReadOnlyDictionary<PresentationItemId, AmplitudeRange> EffectiveRanges);
