using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// What the exact region editor works on: the document, its duration, the completed region, the
/// sample clocks of its ordinary channels and the active channel.
/// </summary>
public sealed class ExactRegionEditorContext
{
    public ExactRegionEditorContext(
        RecordingDocumentId documentId,
        double recordingDurationSeconds,
        SelectedTimeRegion region,
        IReadOnlyList<RegionSampleAxis> sampleAxes,
        int? activeSourceChannelIndex)
    {
        DocumentId = documentId;
        RecordingDurationSeconds = recordingDurationSeconds;
        Region = region ?? throw new ArgumentNullException(nameof(region));
        SampleAxes = sampleAxes ?? throw new ArgumentNullException(nameof(sampleAxes));
        ActiveSampleAxis = activeSourceChannelIndex is { } active
            ? SampleAxes.FirstOrDefault(axis => axis.ChannelIndex == active && axis.IsUsable)
            : null;
    }

    public RecordingDocumentId DocumentId { get; }

    public double RecordingDurationSeconds { get; }

    public SelectedTimeRegion Region { get; }

    public IReadOnlyList<RegionSampleAxis> SampleAxes { get; }

    /// <summary>The active channel's axis when it is among the usable axes, else null.</summary>
    public RegionSampleAxis? ActiveSampleAxis { get; }
}

/// <summary>The sample clock of one channel: its rate and number of samples.</summary>
public sealed record RegionSampleAxis(int ChannelIndex, string Label, double SampleRate, long TotalSamples)
{
    /// <summary>A finite positive sample rate and at least one sample.</summary>
    public bool IsUsable => double.IsFinite(SampleRate) && SampleRate > 0 && TotalSamples > 0;
}

/// <summary>Text of the editor's three fields, which of them the basis lets the user edit, and a mode summary.</summary>
public sealed record ExactRegionEditorFields(
    string Start,
    string End,
    string Duration,
    bool StartEditable,
    bool EndEditable,
    bool DurationEditable,
    string ModeDescription);

/// <summary>Outcome of an exact region edit: the accepted region, or why it was rejected.</summary>
public sealed class ExactRegionEditResult
{
    private ExactRegionEditResult(SelectedTimeRegion? region, string? error)
    {
        Region = region;
        Error = error;
    }

    public bool Success => Region is not null;

    public SelectedTimeRegion? Region { get; }

    public string? Error { get; }

    public static ExactRegionEditResult Accepted(SelectedTimeRegion region) =>
        new(region ?? throw new ArgumentNullException(nameof(region)), null);

    public static ExactRegionEditResult Rejected(string error) => new(null, error);
}
