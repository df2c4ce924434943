/*
 * Models a half-open time selection [Start, End) on one recording, plus a record that bundles the
 * recording length, an optional active-channel sample rate and annotation boundaries. The
 * constructor rejects a null recording and an end before start, so every instance keeps Start <=
 * End.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Measurements;

/// <summary>
/// Recording length, active channel sample rate and annotation boundaries used when adjusting a region.
/// </summary>
public sealed record RegionAdjustmentContext(double RecordingDurationSeconds, double? ActiveChannelSampleRate, IReadOnlyList<double>? AnnotationBoundaries)
{
    public static RegionAdjustmentContext Create(double recordingDurationSeconds, double? activeChannelSampleRate = null, IReadOnlyList<double>? annotationBoundaries = null) {
        // Create turns a null boundary list into an empty array, so contexts built here never
        // carry null boundaries; the positional constructor does not do this.
        return new(recordingDurationSeconds, activeChannelSampleRate, AnnotationBoundaries: annotationBoundaries ?? Array.Empty<double>());
    }
}

/// <summary>
/// A half-open time range [Start, End) selected within a recording.
/// </summary>
public sealed class SelectedTimeRegion : IEquatable<SelectedTimeRegion>
{
    public SelectedTimeRegion(RecordingDocumentId recording, TimePosition start, TimePosition end)
    {
        ArgumentNullException.ThrowIfNull(recording);
        // Equal start and end passes this check and gives a zero-length, empty region.
        if (end < start)
            throw new ArgumentOutOfRangeException(nameof(end), end.Seconds, "The region end cannot be earlier than the region start.");
        Recording = recording;
        Start = start;
        End = end;
    }

    public RecordingDocumentId Recording { get; }

    public TimePosition Start { get; }

    public TimePosition End { get; }

    public TimeDelta Duration => Start.DurationTo(End);

    /// <summary>
    /// Start and End are the same, so the selection is a single point.
    /// </summary>
    public bool IsEmpty => Start == End;

    /// <summary>
    /// End is excluded, so [2s, 5s) contains 2s but not 5s, and an empty region contains no time at
    /// all.
    /// </summary>
    public bool Contains(TimePosition time) => time >= Start && time < End;

    public static SelectedTimeRegion FromWindow(RecordingDocumentId recording, ActiveTimeWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A window whose EndSeconds is below StartSeconds makes the constructor throw.
        return new(recording, TimePosition.FromSeconds(window.StartSeconds), TimePosition.FromSeconds(window.EndSeconds));
    }

    public bool Equals(SelectedTimeRegion? other)
        => other is not null && Recording.Equals(other.Recording) && Start.Equals(other.Start) && End.Equals(other.End);

    public override bool Equals(object? obj) => Equals(obj as SelectedTimeRegion);

    /// <summary>
    /// Hashes the same three fields that Equals compares, so equal regions get equal hash codes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Recording, Start, End);

    /// <summary>
    /// The 0.### format rounds to at most three decimals, so 1.23456 prints as 1.235.
    /// </summary>
    public override string ToString() => $"SelectedTimeRegion({Recording}, [{Start.Seconds:0.###}s, {End.Seconds:0.###}s))";
}
