/*
 * Keeps one view's measurement state as a single phase field from which the active tool (point,
 * two-point, region or inactive) is derived, with each tool moving between empty, draft and
 * completed phases. Each command checks the tool, the phase and the input against the owning
 * recording, the channel count and the recording duration. It reports the outcome as a
 * MeasurementUpdateResult instead of throwing, except for null arguments and a negative channel
 * count. Every real state change goes through Bumped and raises the revision, while no-op commands
 * return Ok(false) and leave it unchanged. Snapshot copies the fields so a caller can later
 * compare its revision with the live one.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Measurements;

/// <summary>
/// Immutable result of a measurement-session command. Invalid draft interactions leave
/// any previously completed measurement visible and ignored by the session.
/// </summary>
public sealed class MeasurementUpdateResult
{
    /// <summary>
    /// The constructor is private, so Ok and Fail are the only ways to build a result: Fail always
    /// reports Changed as false, and Ok always has a null Error.
    /// </summary>
    private MeasurementUpdateResult(bool success, bool changed, string? error)
    {
        Success = success;
        Changed = changed;
        Error = error;
    }
    public bool Success { get; }
    public bool Changed { get; }
    public string? Error { get; }

    /// <summary>
    /// Within the session, Ok(true) comes only from Bumped, so Changed is true exactly when the
    /// revision was incremented.
    /// </summary>
    public static MeasurementUpdateResult Ok(bool changed) => new(true, changed, null);
    public static MeasurementUpdateResult Fail(string error) => new(false, false, error);
}

/// <summary>
/// Mutable measurement state owned by one view for exactly one recording. It is
/// deliberately independent of redrawing, playback, H5 EEG, PSG aids and CSV generation.
/// </summary>
public sealed class MeasurementSession
{
    /// <summary>
    /// A null owner skips the recording check in ValidateChannel, but it makes every region command
    /// other than UpdateRegion fail.
    /// </summary>
    private readonly RecordingDocumentId? _owner;
    private readonly int _channelCount;
    /// <summary>
    /// May be NaN, infinite, zero or negative; HasViewableDuration then makes ValidateTime reject
    /// every point and region.
    /// </summary>
    private readonly double _recordingDurationSeconds;
    /// <summary>
    /// The phase is the only stored workflow state; Tool maps any phase not listed there to
    /// Inactive.
    /// </summary>
    private MeasurementPhase _phase;
    private MeasurementPoint? _completedPoint;
    private MeasurementPoint? _firstPoint;
    /// <summary>
    /// Set only by CompleteTwoPoint, so it stays null throughout a two-point draft.
    /// </summary>
    private MeasurementPoint? _secondPoint;
    private TimePosition? _regionDraftStart;
    /// <summary>
    /// Stays null after BeginRegion until the first UpdateRegion call.
    /// </summary>
    private TimePosition? _regionDraftCurrent;
    private SelectedTimeRegion? _completedRegion;
    private long _revision;

    public MeasurementSession(
        RecordingDocumentId? owner,
        int channelCount,
        double recordingDurationSeconds)
    {
        // With zero channels, every channel index of zero or more fails ValidateChannel.
        if (channelCount < 0)
            throw new ArgumentOutOfRangeException(nameof(channelCount), channelCount, "Channel count cannot be negative.");
        _owner = owner;
        _channelCount = channelCount;
        _recordingDurationSeconds = recordingDurationSeconds;
    }

    public RecordingDocumentId? Owner => _owner;
    /// <summary>
    /// Deriving the tool from the phase means the tool and the phase can never disagree.
    /// </summary>
    public MeasurementTool Tool => _phase switch
    {
        MeasurementPhase.PointEmpty or MeasurementPhase.PointCompleted => MeasurementTool.Point,
        MeasurementPhase.TwoPointEmpty or MeasurementPhase.TwoPointDraft or MeasurementPhase.TwoPointCompleted => MeasurementTool.TwoPoint,
        MeasurementPhase.RegionEmpty or MeasurementPhase.RegionDraft or MeasurementPhase.RegionCompleted => MeasurementTool.Region,
        _ => MeasurementTool.Inactive,
    };
    public MeasurementPhase Phase => _phase;
    /// <summary>
    /// For example, a duration of 0 or NaN yields false, and ValidateTime then fails for any time.
    /// </summary>
    public bool HasViewableDuration =>
        !double.IsNaN(_recordingDurationSeconds)
        && !double.IsInfinity(_recordingDurationSeconds)
        && _recordingDurationSeconds > 0;

    /// <summary>Monotonic validated-state revision.</summary>
    public long Revision => _revision;

    /// <summary>
    /// Copies the session state before pointer work begins so an asynchronous waveform
    /// request cannot observe a later point, tool or drag interaction.
    /// </summary>
    public MeasurementSessionSnapshot Snapshot => new(
        _owner,
        Tool,
        _phase,
        _revision,
        _completedPoint,
        _firstPoint,
        _secondPoint,
        _regionDraftStart,
        _regionDraftCurrent,
        _completedRegion);

    /// <summary>Activates a new tool and discards values which belong to any other workflow.</summary>
    public MeasurementUpdateResult ActivateTool(MeasurementTool tool)
    {
        // Rejects integer values cast to MeasurementTool that name no member.
        if (!Enum.IsDefined(tool))
            return MeasurementUpdateResult.Fail("Unknown measurement tool.");

        // Re-selecting the active tool does not reset it, so its completed measurement is kept.
        if (tool == Tool)
            return MeasurementUpdateResult.Ok(false);

        // The reset runs before the phase change, so no value from the previous workflow appears
        // in a later snapshot.
        ResetMeasurementState();
        _phase = EmptyPhaseFor(tool);
        return Bumped();
    }

    public MeasurementUpdateResult Deactivate() => ActivateTool(MeasurementTool.Inactive);

    public MeasurementUpdateResult CompletePoint(MeasurementPoint point)
    {
        ArgumentNullException.ThrowIfNull(point);
        if (Tool != MeasurementTool.Point)
            return MeasurementUpdateResult.Fail("The point tool is not active.");
        var validation = Validate(point);
        if (validation is not null) return MeasurementUpdateResult.Fail(validation);
        // Repeating the same completed point returns Ok(false) and does not raise the revision.
        if (_phase == MeasurementPhase.PointCompleted && point.Equals(_completedPoint))
            return MeasurementUpdateResult.Ok(false);

        _completedPoint = point;
        _phase = MeasurementPhase.PointCompleted;
        return Bumped();
    }

    public MeasurementUpdateResult BeginTwoPoint(MeasurementPoint first)
    {
        ArgumentNullException.ThrowIfNull(first);
        if (Tool != MeasurementTool.TwoPoint)
            return MeasurementUpdateResult.Fail("The two-point tool is not active.");
        var validation = Validate(first);
        if (validation is not null) return MeasurementUpdateResult.Fail(validation);
        // Repeating the same first point during a draft is a no-op; a different point restarts the
        // draft, and beginning from TwoPointCompleted replaces the completed pair.
        if (_phase == MeasurementPhase.TwoPointDraft && first.Equals(_firstPoint))
            return MeasurementUpdateResult.Ok(false);

        _firstPoint = first;
        // Clears any earlier second point so the new first point is never paired with an old one.
        _secondPoint = null;
        _phase = MeasurementPhase.TwoPointDraft;
        return Bumped();
    }

    public MeasurementUpdateResult CompleteTwoPoint(MeasurementPoint second)
    {
        ArgumentNullException.ThrowIfNull(second);
        if (Tool != MeasurementTool.TwoPoint)
            return MeasurementUpdateResult.Fail("The two-point tool is not active.");
        if (_phase != MeasurementPhase.TwoPointDraft || _firstPoint is null)
            return MeasurementUpdateResult.Fail("Begin the two-point measurement before completing its second point.");
        var validation = Validate(second);
        if (validation is not null) return MeasurementUpdateResult.Fail(validation);
        // This check follows validation, and it enforces no time order, so the second point may
        // lie earlier than the first.
        if (!second.Channel.Equals(_firstPoint.Channel))
            return MeasurementUpdateResult.Fail("Both points of a two-point measurement must be on the same channel.");

        _secondPoint = second;
        _phase = MeasurementPhase.TwoPointCompleted;
        return Bumped();
    }

    public MeasurementUpdateResult BeginRegion(TimePosition start)
    {
        if (Tool != MeasurementTool.Region)
            return MeasurementUpdateResult.Fail("The region tool is not active.");
        // The completed region stores the owner, so a region cannot be made without a known
        // recording.
        if (_owner is null)
            return MeasurementUpdateResult.Fail("A region measurement requires a known recording identity.");
        var validation = ValidateTime(start);
        if (validation is not null) return MeasurementUpdateResult.Fail(validation);
        // Counts as a no-op only before any drag update and only when the start is unchanged.
        if (_phase == MeasurementPhase.RegionDraft && _regionDraftCurrent is null && start.Equals(_regionDraftStart))
            return MeasurementUpdateResult.Ok(false);

        _regionDraftStart = start;
        _regionDraftCurrent = null;
        // The previous completed region is dropped as soon as a new draft begins, so cancelling
        // that draft leaves no region at all.
        _completedRegion = null;
        _phase = MeasurementPhase.RegionDraft;
        return Bumped();
    }

    public MeasurementUpdateResult UpdateRegion(TimePosition current)
    {
        if (Tool != MeasurementTool.Region)
            return MeasurementUpdateResult.Fail("The region tool is not active.");
        if (_phase != MeasurementPhase.RegionDraft || _regionDraftStart is null)
            return MeasurementUpdateResult.Fail("Begin a region before updating it.");
        var validation = ValidateTime(current);
        if (validation is not null) return MeasurementUpdateResult.Fail(validation);
        // The first update always counts as a change, because the stored current value is null at
        // that point.
        if (current.Equals(_regionDraftCurrent)) return MeasurementUpdateResult.Ok(false);

        _regionDraftCurrent = current;
        return Bumped();
    }

    public MeasurementUpdateResult CompleteRegion(TimePosition end)
    {
        if (Tool != MeasurementTool.Region)
            return MeasurementUpdateResult.Fail("The region tool is not active.");
        if (_owner is null)
            return MeasurementUpdateResult.Fail("A region measurement requires a known recording identity.");
        if (_phase != MeasurementPhase.RegionDraft || _regionDraftStart is not { } start)
            return MeasurementUpdateResult.Fail("Begin a region before completing it.");
        var validation = ValidateTime(end);
        if (validation is not null) return MeasurementUpdateResult.Fail(validation);

        // Orders the bounds, so a drag from 12 s back to 5 s yields the region 5 s to 12 s.
        var regionStart = start <= end ? start : end;
        var regionEnd = start <= end ? end : start;
        _completedRegion = new SelectedTimeRegion(_owner, regionStart, regionEnd);
        // Draft values are cleared, so a completed snapshot holds only the completed region.
        _regionDraftStart = null;
        _regionDraftCurrent = null;
        _phase = MeasurementPhase.RegionCompleted;
        return Bumped();
    }


    /// <summary>
    /// Replaces the boundaries of the completed validated region, without restarting its role as
    /// the current measurement.
    /// </summary>
    public MeasurementUpdateResult ReplaceCompletedRegion(SelectedTimeRegion region)
    {
        ArgumentNullException.ThrowIfNull(region);
        // Editing is allowed only after a region has been completed, never during a draft.
        if (Tool != MeasurementTool.Region || _phase != MeasurementPhase.RegionCompleted || _completedRegion is null)
            return MeasurementUpdateResult.Fail("Complete a region measurement before editing its boundaries.");
        // A session with no owner always fails here, even though a completed region exists.
        if (_owner is null || !region.Recording.Equals(_owner))
            return MeasurementUpdateResult.Fail("The selected region belongs to a different recording.");
        // Emptiness is checked before the bounds are validated against the duration.
        if (region.IsEmpty) return MeasurementUpdateResult.Fail("Region start must be earlier than region end.");
        var startError = ValidateTime(region.Start);
        if (startError is not null) return MeasurementUpdateResult.Fail(startError);
        var endError = ValidateTime(region.End);
        if (endError is not null) return MeasurementUpdateResult.Fail(endError);
        if (region.Equals(_completedRegion)) return MeasurementUpdateResult.Ok(false);
        _completedRegion = region;
        return Bumped();
    }

    public MeasurementUpdateResult Cancel()
    {
        // Only drafts are cancelled; completed measurements and the point tool return Ok(false)
        // with no change.
        switch (_phase)
        {
            case MeasurementPhase.TwoPointDraft:
                _firstPoint = null;
                _secondPoint = null;
                _phase = MeasurementPhase.TwoPointEmpty;
                return Bumped();
            case MeasurementPhase.RegionDraft:
                _regionDraftStart = null;
                _regionDraftCurrent = null;
                _phase = MeasurementPhase.RegionEmpty;
                return Bumped();
            default:
                return MeasurementUpdateResult.Ok(false);
        }
    }

    /// <summary>
    /// Removes a draft or a completed measurement but keeps the current tool active in its empty
    /// phase.
    /// </summary>
    public MeasurementUpdateResult Clear()
    {
        switch (_phase)
        {
            case MeasurementPhase.PointCompleted:
                _completedPoint = null;
                _phase = MeasurementPhase.PointEmpty;
                return Bumped();
            case MeasurementPhase.TwoPointDraft:
            case MeasurementPhase.TwoPointCompleted:
                _firstPoint = null;
                _secondPoint = null;
                _phase = MeasurementPhase.TwoPointEmpty;
                return Bumped();
            case MeasurementPhase.RegionDraft:
            case MeasurementPhase.RegionCompleted:
                _regionDraftStart = null;
                _regionDraftCurrent = null;
                _completedRegion = null;
                _phase = MeasurementPhase.RegionEmpty;
                return Bumped();
            default:
                return MeasurementUpdateResult.Ok(false);
        }
    }

    /// <summary>
    /// A channel error takes precedence over a time error because of the null-coalescing order.
    /// </summary>
    private string? Validate(MeasurementPoint point) =>
        ValidateChannel(point.Channel) ?? ValidateTime(point.Time);

    private string? ValidateChannel(ChannelReference channel)
    {
        if (_owner is not null && !channel.Recording.Equals(_owner))
            return "The measurement point belongs to a different recording.";
        // Only the upper bound of the channel index is checked.
        if (channel.ChannelIndex >= _channelCount)
            return $"Channel index {channel.ChannelIndex} is out of range [0, {_channelCount}).";
        return null;
    }

    private string? ValidateTime(TimePosition time)
    {
        if (!HasViewableDuration)
            return "The recording has no viewable duration; measurements are unavailable.";
        // Only times past the duration are rejected; the message formats each value with up to six
        // decimals, e.g. 30.5 s beyond 30 s.
        if (time.Seconds > _recordingDurationSeconds)
            return $"Time {time.Seconds:0.######} s is beyond the recording duration {_recordingDurationSeconds:0.######} s.";
        return null;
    }

    /// <summary>
    /// Clears all six values but leaves the phase for the caller to set.
    /// </summary>
    private void ResetMeasurementState()
    {
        _completedPoint = null;
        _firstPoint = null;
        _secondPoint = null;
        _regionDraftStart = null;
        _regionDraftCurrent = null;
        _completedRegion = null;
    }

    /// <summary>
    /// Holds the only increment of the revision.
    /// </summary>
    private MeasurementUpdateResult Bumped()
    {
        _revision++;
        return MeasurementUpdateResult.Ok(true);
    }

    /// <summary>
    /// Inactive, and any other tool value, maps to the Inactive phase.
    /// </summary>
    private static MeasurementPhase EmptyPhaseFor(MeasurementTool tool) => tool switch
    {
        MeasurementTool.Point => MeasurementPhase.PointEmpty,
        MeasurementTool.TwoPoint => MeasurementPhase.TwoPointEmpty,
        MeasurementTool.Region => MeasurementPhase.RegionEmpty,
        _ => MeasurementPhase.Inactive,
    };
}

/// <summary>
/// Snapshot of a <see cref="MeasurementSession"/>. Measurement pages retain the requested
/// revision so a late waveform result cannot complete a changed draft or point.
/// </summary>
public sealed class MeasurementSessionSnapshot
{
    /// <summary>
    /// The internal constructor keeps snapshot creation inside this assembly, as done by
    /// MeasurementSession.Snapshot.
    /// </summary>
    internal MeasurementSessionSnapshot(
        RecordingDocumentId? owner,
        MeasurementTool tool,
        MeasurementPhase phase,
        long revision,
        MeasurementPoint? completedPoint,
        MeasurementPoint? firstPoint,
        MeasurementPoint? secondPoint,
        TimePosition? regionDraftStart,
        TimePosition? regionDraftCurrent,
        SelectedTimeRegion? completedRegion)
    {
        Owner = owner;
        Tool = tool;
        Phase = phase;
        Revision = revision;
        CompletedPoint = completedPoint;
        FirstPoint = firstPoint;
        SecondPoint = secondPoint;
        RegionDraftStart = regionDraftStart;
        RegionDraftCurrent = regionDraftCurrent;
        CompletedRegion = completedRegion;
    }

    public RecordingDocumentId? Owner { get; }
    public MeasurementTool Tool { get; }
    public MeasurementPhase Phase { get; }
    public long Revision { get; }
    public bool HasDraft => Phase is MeasurementPhase.TwoPointDraft or MeasurementPhase.RegionDraft;
    public bool HasCompletedMeasurement =>
        Phase is MeasurementPhase.PointCompleted
            or MeasurementPhase.TwoPointCompleted
            or MeasurementPhase.RegionCompleted;
    public MeasurementPoint? CompletedPoint { get; }
    public MeasurementPoint? FirstPoint { get; }
    public MeasurementPoint? SecondPoint { get; }
    public TimePosition? RegionDraftStart { get; }
    public TimePosition? RegionDraftCurrent { get; }
    public SelectedTimeRegion? CompletedRegion { get; }
    /// <summary>
    /// The two-point phases use the first point, which CompleteTwoPoint forces onto the same
    /// channel as the second; region phases have no channel and yield null.
    /// </summary>
    public ChannelReference? Channel => Phase switch
    {
        MeasurementPhase.PointCompleted => CompletedPoint?.Channel,
        MeasurementPhase.TwoPointDraft or MeasurementPhase.TwoPointCompleted => FirstPoint?.Channel,
        _ => null,
    };
}
