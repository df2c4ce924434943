namespace EDFStudio.Rendering;

/// <summary>
/// Snapshot of the visible window within the whole recording, as the overview timeline shows it.
/// Normalized positions are fractions of the recording duration.
/// </summary>
public sealed class TimelineOverview
{
    /// <summary>No recording loaded: no window to show.</summary>
    public static TimelineOverview Empty { get; } = new(0, 0, 0);

    public TimelineOverview(double recordingDurationSeconds, double visibleStartSeconds, double visibleEndSeconds)
    {
        RecordingDurationSeconds = recordingDurationSeconds;
        VisibleStartSeconds = visibleStartSeconds;
        VisibleEndSeconds = visibleEndSeconds;
    }

    public double RecordingDurationSeconds { get; }

    public double VisibleStartSeconds { get; }

    public double VisibleEndSeconds { get; }

    public double VisibleDurationSeconds => VisibleEndSeconds - VisibleStartSeconds;

    /// <summary>True when a recording with a positive duration shows a non-empty window.</summary>
    public bool HasWindow =>
        double.IsFinite(RecordingDurationSeconds) && RecordingDurationSeconds > 0
        && double.IsFinite(VisibleStartSeconds) && double.IsFinite(VisibleEndSeconds)
        && VisibleEndSeconds > VisibleStartSeconds;

    /// <summary>Window start as a fraction of the recording, 0 without a window.</summary>
    public double NormalizedStart => HasWindow ? Math.Clamp(VisibleStartSeconds / RecordingDurationSeconds, 0, 1) : 0;

    /// <summary>Window end as a fraction of the recording, 0 without a window.</summary>
    public double NormalizedEnd => HasWindow ? Math.Clamp(VisibleEndSeconds / RecordingDurationSeconds, 0, 1) : 0;

    /// <summary>True when the window covers the whole recording.</summary>
    public bool IsFullSpan => HasWindow && VisibleStartSeconds <= 0 && VisibleEndSeconds >= RecordingDurationSeconds;
}
