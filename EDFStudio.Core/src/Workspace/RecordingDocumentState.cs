using EDFStudio.Core.Edf;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Scale;

namespace EDFStudio.Core.Workspace;

/// <summary>
/// The mutable state of one open recording document: its channel presentation, view, order,
/// amplitude scale and measurements, and its navigation (active window and cursor).
/// </summary>
/// <remarks>
/// Every navigation command keeps the window inside the recording, and zoom commands keep its
/// duration within the given <see cref="NavigationZoomLimits"/>. <see cref="NavigationVersion"/>
/// moves on only when the window or cursor really changed, so callers detect a blocked or fully
/// clamped command by an unchanged version. A recording without a viewable duration has no window
/// and its commands change nothing.
/// </remarks>
public sealed class RecordingDocumentState
{
    /// <summary>The window a newly opened recording shows from its start, 10 s or the whole recording when shorter.</summary>
    private const double InitialWindowSeconds = 10;

    public RecordingDocumentState(
        RecordingDocumentId documentId,
        IReadOnlyList<ChannelMetadata> channels,
        double recordingDurationSeconds)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        ArgumentNullException.ThrowIfNull(channels);
        RecordingDurationSeconds = recordingDurationSeconds;
        Presentations = new ChannelPresentationState(channels);
        Channels = new ChannelViewState(channels.Count);
        // Presentation visibility is the source of truth; the shown channel set starts from it.
        Channels.SetVisibleChannels(Presentations.VisibleSourceChannels());
        ChannelOrder = new ChannelOrderState(channels.Count);
        AmplitudeScale = new ChannelAmplitudeScale(channels);
        Measurements = new MeasurementSession(documentId, channels.Count, recordingDurationSeconds);
        if (HasViewableDuration)
        {
            Window = Place(0, InitialWindowSeconds);
        }
    }

    public ChannelPresentationState Presentations { get; }

    public ChannelViewState Channels { get; }

    public ChannelOrderState ChannelOrder { get; }

    public ChannelAmplitudeScale AmplitudeScale { get; }

    public MeasurementSession Measurements { get; }

    /// <summary>The completed region of the measurement session, or null when none is selected.</summary>
    public SelectedTimeRegion? SelectedRegion => Measurements.Snapshot.CompletedRegion;

    /// <summary>The recording's viewable duration in seconds; NaN or non-positive when unknown.</summary>
    public double RecordingDurationSeconds { get; }

    /// <summary>True when <see cref="RecordingDurationSeconds"/> is finite and positive.</summary>
    public bool HasViewableDuration =>
        double.IsFinite(RecordingDurationSeconds) && RecordingDurationSeconds > 0;

    /// <summary>The active window; null when the recording has no viewable duration.</summary>
    public ActiveTimeWindow? Window { get; private set; }

    /// <summary>The cursor; set by <see cref="JumpToTime"/>, null until then.</summary>
    public TimePosition? Cursor { get; private set; }

    /// <summary>Starts at 0 and increments on every command that changed the window or cursor.</summary>
    public long NavigationVersion { get; private set; }

    /// <summary>An immutable copy of the current navigation.</summary>
    public RecordingNavigationState Navigation =>
        new(RecordingDurationSeconds, Window!, Cursor, NavigationVersion);

    /// <summary>Shows <paramref name="window"/>, shifted or shortened to lie inside the recording.</summary>
    public bool SetWindow(ActiveTimeWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return HasViewableDuration && Apply(window.ClampTo(RecordingDurationSeconds), Cursor);
    }

    /// <summary>Shifts the window by <paramref name="deltaSeconds"/>, stopping at the recording's ends.</summary>
    public bool MoveWindow(double deltaSeconds) =>
        Window is { } window
        && double.IsFinite(deltaSeconds)
        && Apply(Place(window.StartSeconds + deltaSeconds, window.DurationSeconds), Cursor);

    /// <summary>Shifts the window by a fraction of its duration; negative fractions move earlier.</summary>
    public bool PanByFraction(double fraction) =>
        Window is { } window && MoveWindow(fraction * window.DurationSeconds);

    /// <summary>Shortens the window by <paramref name="factor"/> around its centre.</summary>
    public bool ZoomIn(double factor, NavigationZoomLimits limits) =>
        Window is { } window && ZoomAt(Center(window), factor, limits);

    /// <summary>Lengthens the window by <paramref name="factor"/> around its centre.</summary>
    public bool ZoomOut(double factor, NavigationZoomLimits limits) =>
        Window is { } window && ZoomAt(Center(window), 1d / factor, limits);

    /// <summary>
    /// Divides the window duration by <paramref name="factor"/> (above one zooms in, below one
    /// zooms out), keeping <paramref name="anchor"/> at the same fraction of the window. The
    /// duration stays within <paramref name="limits"/> and the recording.
    /// </summary>
    public bool ZoomAt(TimePosition anchor, double factor, NavigationZoomLimits limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        if (Window is not { } window || !double.IsFinite(factor) || factor <= 0)
        {
            return false;
        }

        // A window already beyond a limit (set through SetWindow) is not pushed further out, and
        // is not snapped back either: the current duration widens the allowed range.
        var maximum = Math.Max(Math.Min(limits.MaximumDurationSeconds, RecordingDurationSeconds), window.DurationSeconds);
        var minimum = Math.Min(limits.MinimumDurationSeconds, window.DurationSeconds);
        var duration = Math.Clamp(window.DurationSeconds / factor, minimum, maximum);
        // Example: anchor 42.5 s in [40, 50) is at fraction 0.25; zooming to 5 s gives [41.25, 46.25).
        var fraction = Math.Clamp((anchor.Seconds - window.StartSeconds) / window.DurationSeconds, 0d, 1d);
        return Apply(Place(anchor.Seconds - fraction * duration, duration), Cursor);
    }

    /// <summary>
    /// Puts the cursor on <paramref name="target"/>, or on the recording's end when the target lies
    /// past it, and centres the window of unchanged duration on the cursor as far as the
    /// recording's ends allow.
    /// </summary>
    public bool JumpToTime(TimePosition target)
    {
        if (Window is not { } window)
        {
            return false;
        }

        var cursor = TimePosition.FromSeconds(Math.Min(target.Seconds, RecordingDurationSeconds));
        return Apply(Place(cursor.Seconds - window.DurationSeconds / 2d, window.DurationSeconds), cursor);
    }

    private static TimePosition Center(ActiveTimeWindow window) =>
        TimePosition.FromSeconds(window.StartSeconds + window.DurationSeconds / 2d);

    /// <summary>
    /// A window of <paramref name="durationSeconds"/> (at most the recording) starting at
    /// <paramref name="startSeconds"/>, shifted to lie inside the recording.
    /// </summary>
    private ActiveTimeWindow Place(double startSeconds, double durationSeconds) =>
        ActiveTimeWindow
            .FromStartAndDuration(Math.Clamp(startSeconds, 0d, RecordingDurationSeconds), durationSeconds)
            .ClampTo(RecordingDurationSeconds);

    private bool Apply(ActiveTimeWindow window, TimePosition? cursor)
    {
        if (window == Window && Nullable.Equals(cursor, Cursor))
        {
            return false;
        }

        Window = window;
        Cursor = cursor;
        NavigationVersion = checked(NavigationVersion + 1);
        return true;
    }
}
