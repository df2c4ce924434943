namespace EDFStudio.Rendering;

public interface IWaveformSurface
{
    event EventHandler<WaveformDisplayPreferencesChangedEventArgs> DisplayPreferencesChanged;

    event EventHandler<WaveformRegionAdjustmentEventArgs> RegionAdjustmentStarted;

    event EventHandler<WaveformRegionAdjustmentEventArgs> RegionAdjustmentUpdated;

    event EventHandler<WaveformRegionAdjustmentEventArgs> RegionAdjustmentCompleted;

    event EventHandler RegionAdjustmentCancelled;

    /// <summary>
    /// Raised when the user asks the surface to rescale the amplitude — rescale only;
    /// it never moves the displayed time window. Whether a headless chart honors it
    /// is a presenter decision; the surface reports the request as data.
    /// </summary>
    event EventHandler<WaveformAmplitudeScaleEventArgs>? FitVisibleAmplitudeRequested;

    event EventHandler<WaveformChannelActivationEventArgs>? ChannelActivationRequested;

    void ApplyTheme(WaveformTheme theme);

    void SetTimeAxis(WaveformTimeAxisContext context);

    void SetDisplayPreferences(WaveformDisplayPreferences preferences);

    /// <summary>
    /// Viewport bounds are in recording seconds, the same units as the interaction overlays.
    /// </summary>
    void SetSeries(
        IReadOnlyList<WaveformSeries> series,
        double viewportStartSeconds,
        double viewportEndSeconds);

    /// <summary>
    /// Default flattens every row's series in row order and drops the row grouping; surfaces that
    /// draw per row override this.
    /// </summary>
    void SetPresentationRows(
        IReadOnlyList<WaveformPresentationSeriesRow> rows,
        double viewportStartSeconds,
        double viewportEndSeconds) =>
        SetSeries(
            rows.SelectMany(static row => row.Series).ToArray(),
            viewportStartSeconds,
            viewportEndSeconds);

    /// <summary>
    /// Marks which rendered channel is the one the amplitude scale actions apply to.
    /// Purely presentational highlight — a renderer with no active-channel affordance
    /// (the headless chart) ignores it. <c>null</c> clears the highlight.
    /// </summary>
    void SetActiveChannel(int? channelIndex);

    void SetAnnotations(IReadOnlyList<AnnotationOverlay> annotations);

    void SetAnnotationPresentation(AnnotationOverlayPresentation presentation);

    void SetInteractionOverlays(InteractionOverlays overlays);

    void SetMeasurementOverlays(MeasurementOverlays overlays);

    /// <summary>
    /// Cancels any pan in progress so a measurement gesture or mode change cannot leave the view
    /// half-panned.
    /// </summary>
    void CancelPan();

    /// <summary>
    /// The view's active interaction mode. <see cref="WaveformInteractionMode.Measurement"/>
    /// turns pointer input into cursor/selection gestures instead of panning.
    /// </summary>
    WaveformInteractionMode InteractionMode { get; set; }

    /// <summary>
    /// Cancelling ends the gesture without completing it; the cursor and selection stay as they
    /// were before it.
    /// </summary>
    void CancelMeasurementGesture();

    void CancelRegionAdjustment();

    void Clear();

    void Refresh();
}

/// <summary>
/// Mutual exclusion: whichever of pan and measurement gesture began first
/// owns until that gesture completes or cancels, even if the mode changes
/// mid-gesture.
/// </summary>
public sealed class MeasurementGestureState
{
    /// <summary>
    /// Single owner flag: true from a successful TryBegin until End, independent of interaction
    /// mode.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <param name="captureAcquired">The PointerCaptured edge; a denied capture
    /// never starts an owned gesture.</param>
    public bool TryBegin(bool captureAcquired)
    {
        // A second begin while active is refused, so the gesture that started first keeps
        // ownership.
        if (IsActive || !captureAcquired)
        {
            return false;
        }

        IsActive = true;
        return true;
    }

    public bool End()
    {
        // End reports false when nothing was owned, letting callers skip completion work for a
        // gesture they never began.
        if (!IsActive)
        {
            return false;
        }

        IsActive = false;
        return true;
    }
}
