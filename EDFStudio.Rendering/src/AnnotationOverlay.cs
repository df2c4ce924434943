/*
 * Immutable value types that carry EDF+ annotations to plot rendering.
 * AnnotationOverlayPresentation pairs an overlay mode with an optional selected source index, and
 * its default uses Markers with nothing selected. AnnotationOverlay holds the onset, duration,
 * text, source index and an optional user annotation id and version. Equality and hashing cover
 * all six stored fields, so overlays compare by content. StableIdentity gives a key that, unlike
 * Equals, ignores the version, so an edited user annotation keeps the same identity.
 */
namespace EDFStudio.Rendering;

/// <summary>Visual presentation state for annotation overlays.</summary>
public sealed record AnnotationOverlayPresentation(
    AnnotationOverlayMode Mode,
    int? SelectedSourceIndex = null)
{
    /// <summary>Default presentation shows markers with no selection.</summary>
    public static AnnotationOverlayPresentation Default { get; } =
        new(AnnotationOverlayMode.Markers);
}

/// <summary>One EDF+ annotation prepared for lightweight plot rendering.</summary>
public sealed class AnnotationOverlay : IEquatable<AnnotationOverlay>
{
    public AnnotationOverlay(
        double onsetSeconds,
        double durationSeconds,
        string text,
        int sourceIndex,
        Guid? userAnnotationId = null,
        long userAnnotationVersion = 0)
    {
        OnsetSeconds = onsetSeconds;
        DurationSeconds = durationSeconds;
        Text = text;
        SourceIndex = sourceIndex;
        UserAnnotationId = userAnnotationId;
        UserAnnotationVersion = userAnnotationVersion;
    }

    public double OnsetSeconds { get; }
    public double DurationSeconds { get; }
    public string Text { get; }
    public int SourceIndex { get; }
    public Guid? UserAnnotationId { get; }
    public long UserAnnotationVersion { get; }
    public bool IsUserAnnotation => UserAnnotationId.HasValue;
    /// <summary>
    /// User annotations are keyed by their Guid in "N" format (32 hex digits, no hyphens), and all
    /// others by source index, for example "source:7".
    /// </summary>
    public string StableIdentity => IsUserAnnotation
        ? $"user:{UserAnnotationId:N}"
        : $"source:{SourceIndex}";

    /// <summary>
    /// A zero or negative duration makes a point marker, and then EndSeconds may equal or precede
    /// OnsetSeconds.
    /// </summary>
    public bool IsDurationEvent => DurationSeconds > 0;
    public double EndSeconds => OnsetSeconds + DurationSeconds;

    public bool HasText =>
        !string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// double.Equals treats NaN as equal to NaN, so overlays with NaN onsets can still match; text
    /// is compared ordinally.
    /// </summary>
    public bool Equals(AnnotationOverlay? other) =>
        other is not null &&
        OnsetSeconds.Equals(other.OnsetSeconds) &&
        DurationSeconds.Equals(other.DurationSeconds) &&
        string.Equals(Text, other.Text, StringComparison.Ordinal) &&
        SourceIndex == other.SourceIndex &&
        UserAnnotationId == other.UserAnnotationId &&
        UserAnnotationVersion == other.UserAnnotationVersion;

    public override bool Equals(object? obj) =>
        Equals(obj as AnnotationOverlay);

    /// <summary>
    /// Hashes the same six fields that Equals compares, so equal overlays hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            OnsetSeconds,
            DurationSeconds,
            Text,
            SourceIndex,
            UserAnnotationId,
            UserAnnotationVersion);

    public override string ToString()
    {
        // Onset 12.5 with duration 3 renders as "Annotation @12.5s+3s 'text'", while a marker has
        // no span; the interpolation uses the current culture's decimal separator.
        var span = IsDurationEvent
            ? $"+{DurationSeconds:0.###}s"
            : string.Empty;
        return $"Annotation @{OnsetSeconds:0.###}s{span} '{Text}'";
    }
}
