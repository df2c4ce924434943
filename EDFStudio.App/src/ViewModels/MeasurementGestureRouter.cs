/*
 * Translates waveform gestures into calls on the active recording's MeasurementSession. Each
 * outcome is wrapped as a MeasurementRouteResult that is applied, rejected or ignored. Point
 * clicks are checked for channel range, annotation channels and finite coordinates, then sent on
 * according to the session's current tool. Region drags carry state: BeginRegion binds the
 * recording in _region, and UpdateRegion and CompleteRegion act only while that binding exists. If
 * the active recording or the tool has changed since the drag began, they cancel the session
 * draft. The expected order is BeginRegion, any number of UpdateRegion calls, then CompleteRegion
 * or CancelRegion.
 */
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Pure routing of waveform gestures into <see cref="MeasurementSession"/>.
/// Host-neutral: no WPF or preferences.
/// </summary>
public sealed class MeasurementGestureRouter
{
    /// <summary>
    /// Remembers the recording a drag started on, so updates go to that recording's session and not
    /// to whichever document the caller passes later.
    /// </summary>
    private sealed class RegionGesture
    {
        public RegionGesture(RecordingDocument document) => Document = document;

        public RecordingDocument Document { get; }
    }

    /// <summary>
    /// Non-null only between a successful BeginRegion and the call that ends or drops the drag.
    /// </summary>
    private RegionGesture? _region;

    public bool IsRegionGestureActive => _region is not null;

    /// <summary>
    /// Tools without a measurement mode, or unknown values, map to Navigate.
    /// </summary>
    public static WaveformInteractionMode ToInteractionMode(MeasurementTool tool) => tool switch
    {
        MeasurementTool.Point => WaveformInteractionMode.MeasurePoint,
        MeasurementTool.TwoPoint => WaveformInteractionMode.MeasureTwoPoint,
        MeasurementTool.Region => WaveformInteractionMode.MeasureRegion,
        _ => WaveformInteractionMode.Navigate
    };

    /// <summary>
    /// Routes a completed point gesture. Point tool: click places/replaces the point.
    /// Two-point tool: first click starts, second click (same channel) finishes.
    /// </summary>
    public MeasurementRouteResult RoutePoint(RecordingDocument? document, WaveformMeasurementPointEventArgs e)
    {
        // A null event throws, but a missing recording is only Ignored, which keeps "nothing open"
        // apart from a bad target.
        ArgumentNullException.ThrowIfNull(e);
        if (document is null)
            return MeasurementRouteResult.Ignored("No active recording.");

        var channelIndex = e.ChannelIndex;
        // An index outside the channel list, including -1 from a click between channels, is
        // rejected before Channels is indexed.
        if (channelIndex < 0 || channelIndex >= document.Channels.Count)
            return MeasurementRouteResult.Rejected("Measurement target is not a valid channel.");

        if (document.Channels[channelIndex].IsAnnotation)
            return MeasurementRouteResult.Rejected("Annotation channels cannot carry amplitude measurements.");

        // NaN or infinite time or amplitude means the click fell outside the plotted data.
        if (!IsFinite(e.TimeSeconds) || !IsFinite(e.Amplitude))
            return MeasurementRouteResult.Rejected("Measurement target is outside the plotted data area.");

        MeasurementPoint point;
        // Value-type construction can throw ArgumentException or a subclass of it. The router
        // turns that into a rejected result instead of letting the exception escape the gesture
        // handler.
        try
        {
            var channel = new ChannelReference(document.Id, channelIndex);
            var time = TimePosition.FromSeconds(e.TimeSeconds);
            var amplitude = AmplitudeValue.Create(e.Amplitude, e.PhysicalDimension);
            point = new MeasurementPoint(channel, time, amplitude);
        }
        catch (ArgumentException)
        {
            return MeasurementRouteResult.Rejected("Measurement target is not valid.");
        }

        var session = document.State.Measurements;
        // Region and any other tool ignore point clicks, because region measurement is driven only
        // by the drag methods.
        return session.Tool switch
        {
            MeasurementTool.Point => Describe(session.CompletePoint(point), completedPoint: true),
            MeasurementTool.TwoPoint => RouteTwoPoint(session, point),
            _ => MeasurementRouteResult.Ignored("No point measurement tool is active.")
        };
    }

    private static MeasurementRouteResult RouteTwoPoint(MeasurementSession session, MeasurementPoint point)
    {
        // Only a pending draft takes a second point. In any other phase, including a completed
        // two-point measurement, the click starts a new measurement.
        if (session.Phase == MeasurementPhase.TwoPointDraft)
        {
            var complete = session.CompleteTwoPoint(point);
            return complete.Success
                ? MeasurementRouteResult.Applied(complete.Changed, "Two-point measurement complete.")
                : MeasurementRouteResult.Rejected(complete.Error ?? "Second point rejected.");
        }

        var begin = session.BeginTwoPoint(point);
        return begin.Success
            ? MeasurementRouteResult.Applied(begin.Changed, "First point set — click the second point.")
            : MeasurementRouteResult.Rejected(begin.Error ?? "First point rejected.");
    }

    private static MeasurementRouteResult Describe(MeasurementUpdateResult result, bool completedPoint)
    {
        if (!result.Success)
            return MeasurementRouteResult.Rejected(result.Error ?? "Measurement rejected.");

        // A successful call that changed nothing is still Applied, with Changed false and an
        // "unchanged" message.
        var message = result.Changed
            ? completedPoint ? "Point measured." : "Measurement updated."
            : "Measurement unchanged.";
        return MeasurementRouteResult.Applied(result.Changed, message);
    }

    /// <summary>Bind a region drag to one active recording; cancels any prior region gesture.</summary>
    public MeasurementRouteResult BeginRegion(RecordingDocument? document, double timeSeconds)
    {
        // Drops any earlier binding before validating, so a rejected or ignored begin leaves
        // IsRegionGestureActive false.
        _region = null;

        if (document is null)
            return MeasurementRouteResult.Ignored("No active recording.");

        if (!IsFinite(timeSeconds))
            return MeasurementRouteResult.Rejected("Region start is outside the plotted data area.");

        var begin = document.State.Measurements.BeginRegion(TimePosition.FromSeconds(timeSeconds));
        if (!begin.Success)
            return MeasurementRouteResult.Rejected(begin.Error ?? "Region could not be started.");

        // The binding is made only after the session accepted the start point.
        _region = new RegionGesture(document);
        return MeasurementRouteResult.Applied(begin.Changed, "Region drag started.");
    }

    public MeasurementRouteResult UpdateRegion(RecordingDocument? document, double timeSeconds)
    {
        if (_region is null)
            return MeasurementRouteResult.Ignored("No region gesture is active.");

        // Staleness is checked first, so a drag that belongs to another recording is cancelled
        // even when the new time is invalid.
        if (IsStale(document))
            return CancelStale();

        // Keeps the binding, so the drag continues once the pointer returns to the data area.
        if (!IsFinite(timeSeconds))
            return MeasurementRouteResult.Ignored("Region update ignored (outside the plotted data area).");

        var update = _region.Document.State.Measurements.UpdateRegion(TimePosition.FromSeconds(timeSeconds));
        if (!update.Success)
        {
            // A failed update ends the gesture here but does not call Cancel on the session.
            _region = null;
            return MeasurementRouteResult.Ignored(update.Error ?? "Region update ignored.");
        }

        return MeasurementRouteResult.Applied(update.Changed, "Region drag updating.");
    }

    public MeasurementRouteResult CompleteRegion(RecordingDocument? document, double timeSeconds)
    {
        if (_region is null)
            return MeasurementRouteResult.Ignored("No region gesture is active.");

        if (IsStale(document))
            return CancelStale();

        // Captures the session and then clears the binding, so every later path ends the gesture
        // whatever the outcome.
        var session = _region.Document.State.Measurements;
        _region = null;

        // Releasing outside the data area cancels the session draft rather than completing a
        // region.
        if (!IsFinite(timeSeconds))
        {
            session.Cancel();
            return MeasurementRouteResult.Ignored("Region cancelled (released outside the plotted data area).");
        }

        var complete = session.CompleteRegion(TimePosition.FromSeconds(timeSeconds));
        return complete.Success
            ? MeasurementRouteResult.Applied(complete.Changed, "Region measurement complete.")
            : MeasurementRouteResult.Rejected(complete.Error ?? "Region could not be completed.");
    }

    /// <summary>Clears region draft binding.</summary>
    public MeasurementRouteResult CancelRegion()
    {
        if (_region is null)
            return MeasurementRouteResult.Ignored("No region gesture to cancel.");

        var session = _region.Document.State.Measurements;
        _region = null;
        // Cancelling is always reported as Applied, and Changed tells whether the session actually
        // had a draft to drop.
        var cancel = session.Cancel();
        return MeasurementRouteResult.Applied(cancel.Changed, cancel.Changed ? "Region draft cancelled." : "Region draft cancelled.");
    }

    private bool IsStale(RecordingDocument? active)
    {
        // A null active recording counts as stale, so the drag is cancelled when the document
        // closes.
        if (_region is null || active is null)
            return true;

        // A drag is also stale when the same recording's session has switched away from the Region
        // tool.
        return !active.Id.Equals(_region.Document.Id)
            || _region.Document.State.Measurements.Tool != MeasurementTool.Region;
    }

    private MeasurementRouteResult CancelStale()
    {
        // The null-forgiving operator relies on each caller having checked _region first.
        var session = _region!.Document.State.Measurements;
        _region = null;
        session.Cancel();
        return MeasurementRouteResult.Ignored("Region gesture no longer applies to the active recording.");
    }

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}

/// <summary>Host-neutral result of routing one measurement gesture.</summary>
public sealed class MeasurementRouteResult
{
    /// <summary>
    /// Factories give three combinations: Applied (accepted, may have changed), Rejected (flagged
    /// invalid input) and Ignored (neither). Only Applied can carry Changed true.
    /// </summary>
    private MeasurementRouteResult(bool accepted, bool changed, bool rejected, string? message)
    {
        Accepted = accepted;
        Changed = changed;
        IsRejected = rejected;
        Message = message;
    }

    public bool Accepted { get; }
    public bool Changed { get; }
    public bool IsRejected { get; }
    public string? Message { get; }

    internal static MeasurementRouteResult Applied(bool changed, string? message) =>
        new(accepted: true, changed, rejected: false, message);

    internal static MeasurementRouteResult Rejected(string message) =>
        new(accepted: false, changed: false, rejected: true, message);

    internal static MeasurementRouteResult Ignored(string message) =>
        new(accepted: false, changed: false, rejected: false, message);
}
