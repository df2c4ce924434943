/*
 * Computes the signed amplitude difference between two marker sample values on one channel and
 * wraps it in a result that is either resolved or unavailable with a reason. Calculate runs its
 * checks in a fixed order, and the first one that fails supplies the reason: both values present,
 * both resolved, both owned by the given recording, same channel, same session revision,
 * compatible units. Every result carries the owner and session revision passed in, even when
 * unavailable.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Measurements;

public sealed class AmplitudeDeltaResult
{
    /// <summary>
    /// Only the two factories below build results; Resolved leaves Reason null and takes Unit from
    /// the delta, while Unavailable leaves the channel at its default, both values null, magnitude
    /// 0 and Unit empty.
    /// </summary>
    private AmplitudeDeltaResult(
        AmplitudeDeltaStatus status,
        RecordingDocumentId documentId,
        ChannelReference channel,
        long sessionRevision,
        SampleValueResult? first,
        SampleValueResult? second,
        AmplitudeDelta signedDelta,
        double absoluteMagnitude,
        string unit,
        string? reason)
    {
        Status = status;
        DocumentId = documentId;
        Channel = channel;
        SessionRevision = sessionRevision;
        First = first;
        Second = second;
        SignedDelta = signedDelta;
        AbsoluteMagnitude = absoluteMagnitude;
        Unit = unit;
        Reason = reason;
    }

    public AmplitudeDeltaStatus Status { get; }
    public RecordingDocumentId DocumentId { get; }
    public ChannelReference Channel { get; }
    public long SessionRevision { get; }
    public bool IsResolved => Status == AmplitudeDeltaStatus.Resolved;
    public SampleValueResult? First { get; }
    public SampleValueResult? Second { get; }
    public AmplitudeDelta SignedDelta { get; }
    public double AbsoluteMagnitude { get; }
    public string Unit { get; }
    public string? Reason { get; }

    internal static AmplitudeDeltaResult Resolved(
        RecordingDocumentId documentId,
        ChannelReference channel,
        long sessionRevision,
        SampleValueResult first,
        SampleValueResult second,
        AmplitudeDelta signedDelta,
        double absoluteMagnitude)
        => new(
            AmplitudeDeltaStatus.Resolved,
            documentId,
            channel,
            sessionRevision,
            first,
            second,
            signedDelta,
            absoluteMagnitude,
            signedDelta.Unit,
            null);

    internal static AmplitudeDeltaResult Unavailable(
        RecordingDocumentId documentId,
        long sessionRevision,
        string reason)
        => new(
            AmplitudeDeltaStatus.Unavailable,
            documentId,
            default,
            sessionRevision,
            null,
            null,
            default,
            0d,
            string.Empty,
            reason);
}

// Signed amplitude delta from the first to the second resolved sample value; both values must
// belong to the owner, share one channel and match the session revision.
public static class TwoPointAmplitudeDeltaCalculator
{
    public static AmplitudeDeltaResult Calculate(
        RecordingDocumentId owner,
        long sessionRevision,
        SampleValueResult first,
        SampleValueResult second)
    {
        // A missing owner throws, whereas missing or unresolved values are reported as an
        // unavailable result.
        ArgumentNullException.ThrowIfNull(owner);
        if (first is null || second is null)
        {
            return AmplitudeDeltaResult.Unavailable(owner, sessionRevision, "Both markers must be resolved.");
        }

        if (!first.IsResolved || !second.IsResolved)
        {
            // The first value's message is used when both are unresolved; a null message falls
            // back to the generic text.
            string? reason = first.IsResolved ? second.Message : first.Message;
            return AmplitudeDeltaResult.Unavailable(owner, sessionRevision, reason ?? "A marker value is unavailable.");
        }

        // Ownership is checked before channel equality, so values from another recording report
        // the recording mismatch even when their channels also differ.
        if (!first.Channel.Recording.Equals(owner) || !second.Channel.Recording.Equals(owner))
        {
            return AmplitudeDeltaResult.Unavailable(owner, sessionRevision,
                "A measurement point belongs to a different recording.");
        }

        if (!first.Channel.Equals(second.Channel))
        {
            return AmplitudeDeltaResult.Unavailable(owner, sessionRevision,
                "Both markers must be on the same channel.");
        }

        if (first.SessionRevision != sessionRevision || second.SessionRevision != sessionRevision)
        {
            return AmplitudeDeltaResult.Unavailable(owner, sessionRevision,
                "The measurement changed before both values resolved.");
        }

        // Units are compared before DeltaTo is called, and the message shows an empty or null unit
        // as 'unknown'.
        if (!first.Amplitude.IsUnitCompatibleWith(second.Amplitude))
        {
            return AmplitudeDeltaResult.Unavailable(owner, sessionRevision,
                $"Amplitudes have incompatible units ('{UnitText(first.Amplitude.Unit)}' vs '{UnitText(second.Amplitude.Unit)}').");
        }

        AmplitudeDelta signedDelta = first.Amplitude.DeltaTo(second.Amplitude);
        // Comparing equal to zero is true for -0.0 as well, so a zero delta is stored as +0.0 and
        // rebuilt with the same unit; a signed value of -12.5 gives an absolute magnitude of 12.5.
        double signedValue = signedDelta.Value == 0d ? 0d : signedDelta.Value;
        AmplitudeDelta normalized = AmplitudeDelta.Create(signedValue, signedDelta.Unit);
        return AmplitudeDeltaResult.Resolved(
            owner,
            first.Channel,
            sessionRevision,
            first,
            second,
            normalized,
            Math.Abs(signedValue));
    }

    private static string UnitText(string unit) => string.IsNullOrEmpty(unit) ? "unknown" : unit;
}
