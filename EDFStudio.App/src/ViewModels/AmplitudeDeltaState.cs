using EDFStudio.Core.Measurements;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Immutable UI projection of the workspace amplitude-delta flow.
/// </summary>
public sealed class AmplitudeDeltaState
{
    /// <summary>
    /// Shared empty instance; every numeric field is NaN, so the formatters return empty text
    /// rather than a zero.
    /// </summary>
    public static readonly AmplitudeDeltaState Empty = new(
        AmplitudeDeltaKind.Empty,
        double.NaN,
        double.NaN,
        double.NaN,
        double.NaN,
        string.Empty,
        string.Empty,
        double.NaN,
        double.NaN,
        sessionRevision: 0L,
        message: null);

    private AmplitudeDeltaState(
        AmplitudeDeltaKind kind,
        double firstValue,
        double secondValue,
        double signedDelta,
        double absoluteDelta,
        string unit,
        string channelLabel,
        double firstTimeSeconds,
        double secondTimeSeconds,
        long sessionRevision,
        string? message)
    {
        Kind = kind;
        FirstValue = firstValue;
        SecondValue = secondValue;
        SignedDelta = signedDelta;
        AbsoluteDelta = absoluteDelta;
        Unit = unit;
        ChannelLabel = channelLabel;
        FirstTimeSeconds = firstTimeSeconds;
        SecondTimeSeconds = secondTimeSeconds;
        SessionRevision = sessionRevision;
        Message = message;
    }

    public AmplitudeDeltaKind Kind { get; }

    public double FirstValue { get; }

    public double SecondValue { get; }

    public double SignedDelta { get; }

    public double AbsoluteDelta { get; }

    public string Unit { get; }

    public string ChannelLabel { get; }

    public double FirstTimeSeconds { get; }

    public double SecondTimeSeconds { get; }

    public long SessionRevision { get; }

    public string? Message { get; }

    public bool HasContent => Kind != AmplitudeDeltaKind.Empty;

    /// <summary>
    /// A null label is stored as an empty string, so ChannelLabel is never null; Loading and
    /// Unavailable normalise it in the same way.
    /// </summary>
    public static AmplitudeDeltaState Waiting(string channelLabel = "") =>
        new(AmplitudeDeltaKind.Waiting, double.NaN, double.NaN, double.NaN, double.NaN, string.Empty,
            channelLabel ?? string.Empty, double.NaN, double.NaN, 0L, message: null);

    public static AmplitudeDeltaState Loading(string channelLabel) =>
        new(AmplitudeDeltaKind.Loading, double.NaN, double.NaN, double.NaN, double.NaN, string.Empty,
            channelLabel ?? string.Empty, double.NaN, double.NaN, 0L, message: null);

    /// <summary>
    /// Message is only carried in the Unavailable kind, and Summary appends it after the dash.
    /// </summary>
    public static AmplitudeDeltaState Unavailable(string channelLabel, string message) =>
        new(AmplitudeDeltaKind.Unavailable, double.NaN, double.NaN, double.NaN, double.NaN, string.Empty,
            channelLabel ?? string.Empty, double.NaN, double.NaN, 0L, message);

    /// <summary>
    /// Builds a resolved projection from a domain result.
    /// </summary>
    public static AmplitudeDeltaState Resolved(AmplitudeDeltaResult result, string channelLabel)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Values are copied from the domain result, so later changes to the result do not alter
        // this projection; the session revision is kept so callers can tell which measurement it
        // belongs to.
        return new AmplitudeDeltaState(
            AmplitudeDeltaKind.Resolved,
            result.First.Amplitude.Value,
            result.Second.Amplitude.Value,
            result.SignedDelta.Value,
            result.AbsoluteMagnitude,
            result.Unit,
            channelLabel ?? string.Empty,
            result.First.ResolvedTime.Seconds,
            result.Second.ResolvedTime.Seconds,
            result.SessionRevision,
            message: null);
    }

    /// <summary>
    /// Maps a domain session phase to display state when no numeric result is supplied; numeric results
    /// use <see cref="Resolved"/>.
    /// </summary>
    public static AmplitudeDeltaState FromPhase(MeasurementSessionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Any phase other than a pending two-point draft maps to Empty; the draft, which has no
        // numeric result yet, is shown as Waiting with no channel label.
        if (snapshot.Phase != MeasurementPhase.TwoPointDraft)
        {
            return Empty;
        }

        return Waiting();
    }

    /// <summary>Display text with an explicit sign for the signed delta (zero is unsigned).</summary>
    public string SignedDisplay => AmplitudeDeltaFormat.SignedAmplitude(SignedDelta, Unit);

    /// <summary>Display text for the absolute magnitude.</summary>
    public string MagnitudeDisplay => AmplitudeDeltaFormat.Magnitude(AbsoluteDelta, Unit);

    /// <summary>Human-readable summary line for the top metrics bar.</summary>
    public string Summary
    {
        get
        {
            // Kinds with no text of their own, including Empty, give an empty summary line.
            return Kind switch
            {
                AmplitudeDeltaKind.Waiting =>
                    "Two-point: first marker placed — click the second marker for Δamplitude.",
                AmplitudeDeltaKind.Loading => "Resolving amplitude delta…",
                AmplitudeDeltaKind.Resolved =>
                    "Δamp (second − first): " + SignedDisplay + " · magnitude " + MagnitudeDisplay,
                AmplitudeDeltaKind.Unavailable => "Amplitude delta unavailable — " + Message,
                _ => string.Empty,
            };
        }
    }
}
