/*
 * Turns a measurement session snapshot into display state for the two-point Δt workflow, and
 * formats Δt values as text. FromSnapshot switches on the session phase. A draft becomes Waiting,
 * holding only the first point's time. A completed session runs TwoPointTimeDeltaCalculator and
 * becomes Resolved or Unavailable, and every other phase gives the shared Empty instance. The
 * display properties delegate to TimeDeltaFormat. That formatter returns an empty string for NaN,
 * so unset fields render as nothing rather than "NaN".
 */
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;
using System;

namespace EDFStudio.App.ViewModels;

/// <summary>Presentation of the two-point time-delta workflow; Δt is never labeled as automatic measurement.</summary>
public sealed class TimeDeltaState
{
    /// <summary>
    /// All times are NaN, so DirectedSecondsDisplay and DurationDisplay both render empty.
    /// </summary>
    public static readonly TimeDeltaState Empty = new(
        TimeDeltaKind.Empty,
        double.NaN,
        double.NaN,
        TimeDeltaDirection.NotApplicable,
        double.NaN,
        double.NaN,
        0,
        null);

    private TimeDeltaState(
        TimeDeltaKind kind,
        double directedSeconds,
        double absoluteSeconds,
        TimeDeltaDirection direction,
        double firstSeconds,
        double secondSeconds,
        long sessionRevision,
        string? message)
    {
        Kind = kind;
        DirectedSeconds = directedSeconds;
        AbsoluteSeconds = absoluteSeconds;
        Direction = direction;
        FirstSeconds = firstSeconds;
        SecondSeconds = secondSeconds;
        SessionRevision = sessionRevision;
        Message = message;
    }

    public TimeDeltaKind Kind { get; }
    public double DirectedSeconds { get; }
    public double AbsoluteSeconds { get; }
    public TimeDeltaDirection Direction { get; }
    public double FirstSeconds { get; }
    public double SecondSeconds { get; }
    public long SessionRevision { get; }
    public string? Message { get; }

    /// <summary>Whether the panel has anything to show for the two-point workflow.</summary>
    public bool HasContent => Kind != TimeDeltaKind.Empty;

    /// <summary>
    /// owner and recordingDurationSeconds are used only in the completed phase, where they go to
    /// the calculator; a draft ignores them.
    /// </summary>
    public static TimeDeltaState FromSnapshot(
        RecordingDocumentId owner,
        double recordingDurationSeconds,
        MeasurementSessionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(snapshot);

        // In a draft with no first point yet, FirstSeconds falls back to NaN instead of throwing.
        return snapshot.Phase switch
        {
            MeasurementPhase.TwoPointDraft => new TimeDeltaState(
                TimeDeltaKind.Waiting,
                double.NaN,
                double.NaN,
                TimeDeltaDirection.NotApplicable,
                snapshot.FirstPoint?.Time.Seconds ?? double.NaN,
                double.NaN,
                snapshot.Revision,
                null),
            MeasurementPhase.TwoPointCompleted => TimeDeltaCompleteState(owner, recordingDurationSeconds, snapshot),
            _ => Empty
        };
    }

    private static TimeDeltaState TimeDeltaCompleteState(
        RecordingDocumentId owner,
        double recordingDurationSeconds,
        MeasurementSessionSnapshot snapshot)
    {
        // The calculation runs only once both points exist, and its outcome alone decides between
        // Resolved and Unavailable.
        var result = TwoPointTimeDeltaCalculator.Calculate(owner, recordingDurationSeconds, snapshot);
        // AbsoluteSeconds comes from the result's Duration, not from Math.Abs(DirectedSeconds).
        // The null-forgiving operators expect a resolved result to carry both points, and a null
        // point here would throw.
        if (result.IsResolved)
            return new TimeDeltaState(
                TimeDeltaKind.Resolved,
                result.DirectedSeconds,
                result.Duration.Seconds,
                result.Direction,
                result.First!.Time.Seconds,
                result.Second!.Time.Seconds,
                result.SessionRevision,
                null);
        // The session revision is kept, but every time is cleared; the calculator's Reason becomes
        // Message, which Summary appends after the dash.
        return new TimeDeltaState(
            TimeDeltaKind.Unavailable,
            double.NaN,
            double.NaN,
            TimeDeltaDirection.NotApplicable,
            double.NaN,
            double.NaN,
            result.SessionRevision,
            result.Reason);
    }

    /// <summary>Signed "Δt" in seconds; empty when none.</summary>
    public string DirectedSecondsDisplay => TimeDeltaFormat.SignedSeconds(DirectedSeconds);

    /// <summary>Duration |Δt|.</summary>
    public string DurationDisplay => TimeDeltaFormat.ConciseDuration(AbsoluteSeconds);

    /// <summary>Human-readable summary for the panel body.</summary>
    public string Summary => Kind switch
    {
        TimeDeltaKind.Waiting => "Two-point: first marker placed — click the second marker for Δt.",
        TimeDeltaKind.Resolved => "Δt (second − first): " + DirectedSecondsDisplay + " · duration " + DurationDisplay,
        TimeDeltaKind.Unavailable => "Time delta unavailable — " + Message,
        _ => string.Empty
    };
}

/// <summary>Formats a scalar Δt in a fixed, culture-invariant style: "0.317 s", "mm:ss.sss", "hh:mm:ss.sss".</summary>
public static class TimeDeltaFormat
{
    /// <summary>
    /// This must match the six '#' digits in SignedSeconds' format string; otherwise the zero test
    /// and the printed digits would disagree.
    /// </summary>
    private const int DisplayDecimals = 6;

    /// <summary>Signed seconds with up to six decimals; a value that rounds to zero is shown as "0 s".</summary>
    public static string SignedSeconds(double directedSeconds)
    {
        if (double.IsNaN(directedSeconds))
            return string.Empty;
        // Values that round to zero at six decimals print unsigned, e.g. -0.0000004 gives "0 s"
        // rather than "-0 s" or "+0 s".
        if (Math.Round(directedSeconds, DisplayDecimals, MidpointRounding.AwayFromZero) == 0.0)
            return "0 s";
        // The sign is added by hand, so positive values get "+". Trailing zeros are dropped, e.g.
        // -0.25 gives "-0.25 s" and 0.0000006 gives "+0.000001 s".
        var magnitude = Math.Abs(directedSeconds).ToString("0.######", Inv);
        return (directedSeconds < 0.0 ? "-" : "+") + magnitude + " s";
    }

    /// <summary>Culture-invariant concise duration used by the time-delta summary.</summary>
    public static string ConciseDuration(double absoluteSeconds)
    {
        if (double.IsNaN(absoluteSeconds))
            return string.Empty;
        var magnitude = Math.Abs(absoluteSeconds);
        // Under a minute the value is plain seconds with up to three decimals, e.g. 0.3174 gives
        // "0.317 s".
        if (magnitude < 60)
            return magnitude.ToString("0.###", Inv) + " s";
        if (magnitude < 3600)
        {
            // The minutes are truncated and the rest kept as fractional seconds, e.g. 125.25 gives
            // minutes 2 and seconds 5.25, printed "02:05.250".
            var minutes = (int) (magnitude / 60);
            var seconds = magnitude - minutes * 60;
            return minutes.ToString("00", Inv) + ":" + seconds.ToString("00.000", Inv);
        }

        // For an hour or more, 3725.5 gives hours 1, remainder 125.5, minutes 2 and seconds 5.5,
        // printed "01:02:05.500".
        var hours = (int) (magnitude / 3600);
        var remainder = magnitude - hours * 3600;
        var remainderMinutes = (int) (remainder / 60);
        var remainderSeconds = remainder - remainderMinutes * 60;
        return hours.ToString("00", Inv) + ":" +
               remainderMinutes.ToString("00", Inv) + ":" +
               remainderSeconds.ToString("00.000", Inv);
    }

    /// <summary>
    /// The invariant culture always prints '.' as the decimal separator, whatever the user's
    /// locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
