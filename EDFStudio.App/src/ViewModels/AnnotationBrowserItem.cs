using System.Globalization;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// One annotation row of the annotation browser, recording or user-created, over its overlay.
/// </summary>
public sealed class AnnotationBrowserItem : IAnnotationBrowserRow
{
    private const string NoTextLabel = "(no text)";

    public AnnotationBrowserItem(AnnotationOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        Overlay = overlay;
    }

    public AnnotationOverlay Overlay { get; }

    public string StableIdentity => Overlay.StableIdentity;

    public string Text => Overlay.Text ?? string.Empty;

    public double OnsetSeconds => Overlay.OnsetSeconds;

    public double DurationSeconds => Overlay.DurationSeconds;

    public int SourceIndex => Overlay.SourceIndex;

    public bool IsUserAnnotation => Overlay.IsUserAnnotation;

    public string DisplayOnset => AnnotationBrowserText.Seconds(OnsetSeconds);

    /// <summary>Empty for a point event, which has no duration to show.</summary>
    public string DisplayDuration => Overlay.IsDurationEvent ? AnnotationBrowserText.Seconds(DurationSeconds) : string.Empty;

    public string DisplayKind => AnnotationBrowserText.Kind(Overlay.IsDurationEvent);

    public string Provenance => AnnotationBrowserText.Provenance(IsUserAnnotation);

    public string DisplayText => HasText ? Text : NoTextLabel;

    public string AccessibleName =>
        Overlay.IsDurationEvent
            ? $"{Provenance} annotation at {DisplayOnset}, duration {DisplayDuration}, {DisplayText}"
            : $"{Provenance} annotation at {DisplayOnset}, {DisplayText}";

    public bool HasText => Overlay.HasText;

    public bool IsGroup => false;

    public override string ToString() => AccessibleName;
}

/// <summary>
/// A collapsed row standing for at least <see cref="AnnotationBrowserProjector.RepeatedGroupMinimum"/>
/// annotations that share origin, event kind and text.
/// </summary>
public sealed class AnnotationBrowserGroup : IAnnotationBrowserRow
{
    private const string NoTextLabel = "(no text)";

    public AnnotationBrowserGroup(
        AnnotationGroupKey key,
        int count,
        double firstOnsetSeconds,
        double lastOnsetSeconds,
        double minimumDurationSeconds,
        double maximumDurationSeconds,
        int firstSourceIndex)
    {
        Key = key;
        Count = count;
        FirstOnsetSeconds = firstOnsetSeconds;
        LastOnsetSeconds = lastOnsetSeconds;
        MinimumDurationSeconds = minimumDurationSeconds;
        MaximumDurationSeconds = maximumDurationSeconds;
        FirstSourceIndex = firstSourceIndex;
    }

    /// <summary>The group's drill-down key.</summary>
    public AnnotationGroupKey Key { get; }

    public int Count { get; }

    public double FirstOnsetSeconds { get; }

    public double LastOnsetSeconds { get; }

    public double MinimumDurationSeconds { get; }

    public double MaximumDurationSeconds { get; }

    public int FirstSourceIndex { get; }

    public string StableIdentity =>
        $"group:{(Key.IsUserAnnotation ? "user" : "source")}:{(Key.IsDurationEvent ? "duration" : "point")}:{Key.Text}";

    /// <summary>The span of onsets, e.g. "3 s – 12.5 s".</summary>
    public string DisplayOnset =>
        $"{AnnotationBrowserText.Seconds(FirstOnsetSeconds)} – {AnnotationBrowserText.Seconds(LastOnsetSeconds)}";

    /// <summary>Empty for point events; one value when all durations agree, else their range.</summary>
    public string DisplayDuration => !Key.IsDurationEvent
        ? string.Empty
        : MinimumDurationSeconds.Equals(MaximumDurationSeconds)
            ? AnnotationBrowserText.Seconds(MinimumDurationSeconds)
            : $"{AnnotationBrowserText.Seconds(MinimumDurationSeconds)} – {AnnotationBrowserText.Seconds(MaximumDurationSeconds)}";

    public string DisplayKind => AnnotationBrowserText.Kind(Key.IsDurationEvent);

    public string Provenance => AnnotationBrowserText.Provenance(Key.IsUserAnnotation);

    public string DisplayText => $"{(HasText ? Key.Text : NoTextLabel)} (×{Count.ToString(CultureInfo.InvariantCulture)})";

    public string AccessibleName =>
        $"{Count.ToString(CultureInfo.InvariantCulture)} {Provenance.ToLowerInvariant()} annotations " +
        $"{(HasText ? Key.Text : NoTextLabel)} from {DisplayOnset}";

    public bool HasText => !string.IsNullOrWhiteSpace(Key.Text);

    public bool IsGroup => true;

    public override string ToString() => AccessibleName;
}

/// <summary>The key of a repeated-text group: origin, event kind and exact text.</summary>
public readonly record struct AnnotationGroupKey(bool IsUserAnnotation, bool IsDurationEvent, string Text);

/// <summary>Filter and sort request of the annotation browser.</summary>
public sealed record AnnotationBrowserQuery
{
    public string SearchText { get; init; } = string.Empty;

    public AnnotationEventFilter EventFilter { get; init; }

    /// <summary>Keeps only annotations intersecting the waveform's visible window.</summary>
    public bool VisibleWindowOnly { get; init; }

    /// <summary>Keeps only annotations intersecting this range, when set.</summary>
    public AnnotationTimeRange? TimeRange { get; init; }

    public AnnotationSortField SortField { get; init; }

    /// <summary>Collapses repeated annotations into one group row.</summary>
    public bool SummarizeRepeated { get; init; }
}

/// <summary>A time range filter of the annotation browser.</summary>
public sealed record AnnotationTimeRange(EDFStudio.Core.Workspace.ActiveTimeWindow Window);

/// <summary>
/// Result of <see cref="AnnotationBrowserProjector.ProjectRows"/>: the filtered, sorted members,
/// the rows to show, and the group being drilled into, if any.
/// </summary>
public sealed record AnnotationBrowserProjection(
    IReadOnlyList<AnnotationBrowserItem> Members,
    IReadOnlyList<IAnnotationBrowserRow> Rows,
    AnnotationGroupKey? DrillDownGroup);

internal static class AnnotationBrowserText
{
    /// <summary>Invariant culture with up to three decimals, e.g. 12.5 gives "12.5 s".</summary>
    public static string Seconds(double seconds) => seconds.ToString("0.###", CultureInfo.InvariantCulture) + " s";

    public static string Kind(bool isDurationEvent) => isDurationEvent ? "Duration" : "Point";

    public static string Provenance(bool isUserAnnotation) => isUserAnnotation ? "User" : "Recording";
}
