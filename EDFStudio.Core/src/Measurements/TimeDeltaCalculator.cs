/*
 * Computes the directed time between the two points of a completed two-point measurement snapshot
 * and reports it as a resolved or unavailable result. Calculate checks in order that the snapshot
 * belongs to the owner, is in the completed phase, has both points, that both points belong to the
 * owner, that the duration is finite and positive, and that neither point lies past the end; the
 * first failure supplies the reason. Every result carries the snapshot's revision.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Measurements;

/// <summary>
/// Resolved results hold both points, the directed seconds, magnitude and direction, with a null
/// Reason.
/// </summary>
public sealed class TimeDeltaResult
{
    private TimeDeltaResult(
        TimeDeltaStatus status,
        RecordingDocumentId documentId,
        long sessionRevision,
        MeasurementPoint? first,
        MeasurementPoint? second,
        double directedSeconds,
        TimeDelta duration,
        TimeDeltaDirection direction,
        string? reason)
    {
        Status = status;
        DocumentId = documentId;
        SessionRevision = sessionRevision;
        First = first;
        Second = second;
        DirectedSeconds = directedSeconds;
        Duration = duration;
        Direction = direction;
        Reason = reason;
    }

    public TimeDeltaStatus Status { get; }
    public RecordingDocumentId DocumentId { get; }
    public long SessionRevision { get; }
    public bool IsResolved => Status == TimeDeltaStatus.Resolved;
    public MeasurementPoint? First { get; }
    public MeasurementPoint? Second { get; }
    public double DirectedSeconds { get; }
    public TimeDelta Duration { get; }
    public TimeDeltaDirection Direction { get; }
    public string? Reason { get; }

    internal static TimeDeltaResult Resolved(
        RecordingDocumentId documentId,
        long sessionRevision,
        MeasurementPoint first,
        MeasurementPoint second,
        double directedSeconds,
        TimeDelta duration,
        TimeDeltaDirection direction)
        => new(TimeDeltaStatus.Resolved, documentId, sessionRevision, first, second, directedSeconds, duration, direction, null);

    /// <summary>
    /// Unavailable results have no points, zero directed seconds, a zero duration and direction
    /// Equal, so only Reason tells them apart.
    /// </summary>
    internal static TimeDeltaResult Unavailable(RecordingDocumentId documentId, long sessionRevision, string reason)
        => new(TimeDeltaStatus.Unavailable, documentId, sessionRevision, null, null, 0d, TimeDelta.Zero, TimeDeltaDirection.Equal, reason);
}

// Directed time delta from the first to the second point of a completed two-point measurement
// on an owner with a valid positive duration.
public static class TwoPointTimeDeltaCalculator
{
    public static TimeDeltaResult Calculate(
        RecordingDocumentId owner,
        double recordingDurationSeconds,
        MeasurementSessionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(snapshot);
        // The revision is read before any check, so even an unavailable result reports the
        // snapshot it was computed from.
        long revision = snapshot.Revision;

        // A snapshot with no owner passes this check; its points are still checked against the
        // owner further down.
        if (snapshot.Owner is not null && !snapshot.Owner.Equals(owner))
        {
            return TimeDeltaResult.Unavailable(owner, revision,
                "The measurement belongs to a different recording.");
        }

        if (snapshot.Phase != MeasurementPhase.TwoPointCompleted)
        {
            return TimeDeltaResult.Unavailable(owner, revision, "No completed two-point measurement.");
        }

        MeasurementPoint? first = snapshot.FirstPoint;
        MeasurementPoint? second = snapshot.SecondPoint;
        if (first is null || second is null)
        {
            return TimeDeltaResult.Unavailable(owner, revision, "The two-point measurement is incomplete.");
        }

        if (!first.Channel.Recording.Equals(owner) || !second.Channel.Recording.Equals(owner))
        {
            return TimeDeltaResult.Unavailable(owner, revision,
                "A measurement point belongs to a different recording.");
        }

        if (!double.IsFinite(recordingDurationSeconds) || recordingDurationSeconds <= 0d)
        {
            return TimeDeltaResult.Unavailable(owner, revision,
                "The recording has no valid duration.");
        }

        // The comparison is strict, so a point exactly at the end is in bounds: with a 30 s
        // recording, 30.0 s passes and 30.01 s is unavailable.
        if (first.Time.Seconds > recordingDurationSeconds || second.Time.Seconds > recordingDurationSeconds)
        {
            return TimeDeltaResult.Unavailable(owner, revision,
                "A measurement point is outside the recording bounds.");
        }

        // Directed from first to second: first at 2.5 s and second at 1.0 s give -1.5 s, direction
        // Reverse, duration 1.5 s.
        double secondsDelta = second.Time.Seconds - first.Time.Seconds;
        if (secondsDelta == 0d) secondsDelta = 0d; // also normalizes -0.0 to +0.0
        TimeDelta magnitude = TimeDelta.FromSeconds(Math.Abs(secondsDelta));
        // Direction follows the sign of the directed value, while Duration is built from its
        // absolute value.
        TimeDeltaDirection direction = secondsDelta > 0d
            ? TimeDeltaDirection.Forward
            : secondsDelta < 0d ? TimeDeltaDirection.Reverse : TimeDeltaDirection.Equal;
        return TimeDeltaResult.Resolved(owner, revision, first, second, secondsDelta, magnitude, direction);
    }
}
