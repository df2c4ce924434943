/*
 * Holds an immutable snapshot of one channel's instant value in one of the kinds Empty, Loading,
 * Resolved, Unavailable or Error, and turns it into a one-line summary. Instances come only from
 * the shared Empty value and the static factory methods. Only Resolved copies real numbers from a
 * SampleValueResult. Every other kind stores -1 for both indexes and NaN for time, value and rate.
 * Summary picks its wording from Kind and formats all numbers with the invariant culture, so
 * output does not depend on the user's locale.
 */
using System.Globalization;
using EDFStudio.Core.Measurements;

namespace EDFStudio.App.ViewModels;

public sealed class InstantValueState
{
    /// <summary>
    /// Private, so every instance passes through Empty or a factory method, and the -1 and NaN
    /// placeholders stay consistent for each non-resolved kind.
    /// </summary>
    private InstantValueState(
        InstantValueKind kind,
        string channelLabel,
        int channelIndex,
        long sampleIndex,
        double resolvedTimeSeconds,
        double value,
        string unit,
        double sampleRate,
        string? message)
    {
        Kind = kind;
        ChannelLabel = channelLabel;
        ChannelIndex = channelIndex;
        SampleIndex = sampleIndex;
        ResolvedTimeSeconds = resolvedTimeSeconds;
        Value = value;
        Unit = unit;
        SampleRate = sampleRate;
        Message = message;
    }

    public InstantValueKind Kind { get; }
    public string ChannelLabel { get; }
    public int ChannelIndex { get; }
    public long SampleIndex { get; }
    public double ResolvedTimeSeconds { get; }
    public double Value { get; }
    public string Unit { get; }
    public double SampleRate { get; }
    /// <summary>User-facing explanation; never includes raw stacks or masses of hex.</summary>
    public string? Message { get; }

    /// <summary>
    /// Shared sentinel for "nothing selected". It is the only kind for which HasContent is false
    /// and Summary is empty.
    /// </summary>
    public static readonly InstantValueState Empty =
        new(InstantValueKind.Empty, string.Empty, -1, -1, double.NaN, double.NaN, string.Empty, double.NaN, null);

    /// <summary>
    /// A null label is stored as empty, so Summary falls back to "Channel" rather than printing
    /// nothing.
    /// </summary>
    public static InstantValueState Loading(string channelLabel) =>
        new(InstantValueKind.Loading, channelLabel ?? string.Empty, -1, -1, double.NaN, double.NaN,
            string.Empty, double.NaN, message: null);

    /// <summary>
    /// Throws ArgumentNullException for a null result. Otherwise it takes the channel index, sample
    /// index, time in seconds, amplitude, unit and sample rate all from the result.
    /// </summary>
    public static InstantValueState Resolved(SampleValueResult result, string channelLabel)
    {
        ArgumentNullException.ThrowIfNull(result);
        return new InstantValueState(
            InstantValueKind.Resolved,
            channelLabel ?? string.Empty,
            result.Channel.ChannelIndex,
            result.SampleIndex,
            result.ResolvedTime.Seconds,
            result.Amplitude.Value,
            result.Unit,
            result.SampleRate,
            message: null);
    }

    /// <summary>
    /// Unavailable and Error differ only in Kind, which selects the Summary wording. A null message
    /// leaves the summary ending right after the dash.
    /// </summary>
    public static InstantValueState Unavailable(string channelLabel, string? message) =>
        new(InstantValueKind.Unavailable, channelLabel ?? string.Empty, -1, -1, double.NaN, double.NaN,
            string.Empty, double.NaN, message);

    public static InstantValueState Error(string channelLabel, string? message) =>
        new(InstantValueKind.Error, channelLabel ?? string.Empty, -1, -1, double.NaN, double.NaN,
            string.Empty, double.NaN, message);

    /// <summary>
    /// True for Loading, Unavailable and Error as well as Resolved, so a caller can show progress
    /// and failure text.
    /// </summary>
    public bool HasContent => Kind != InstantValueKind.Empty;

    /// <summary>Short text for shortcut summaries, status hints, or accessible names.</summary>
    public string Summary => Kind switch
    {
        InstantValueKind.Loading => $"{Label}: resolving nearest sample…",
        InstantValueKind.Resolved =>
            $"{Label}: {FormatValue(Value)}{UnitSuffix(Unit)} at {FormatTime(ResolvedTimeSeconds)} s " +
            $"(sample #{SampleIndex.ToString(CultureInfo.InvariantCulture)}, nearest recorded sample)",
        InstantValueKind.Unavailable => $"{Label}: no value — {Message}",
        InstantValueKind.Error => $"{Label}: value unavailable — {Message}",
        _ => string.Empty
    };

    /// <summary>
    /// A blank label falls back to "Channel", and any other label is trimmed. For example, " Fp1 "
    /// becomes "Fp1".
    /// </summary>
    private string Label => string.IsNullOrWhiteSpace(ChannelLabel) ? "Channel" : ChannelLabel.Trim();

    /// <summary>
    /// "0.######" keeps at most six decimals and drops trailing zeros. For example, 1.50 prints
    /// "1.5" and 0.1234567 prints "0.123457", always with a "." separator.
    /// </summary>
    private static string FormatValue(double value) =>
        value.ToString("0.######", CultureInfo.InvariantCulture);

    private static string FormatTime(double seconds) =>
        seconds.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Prefixes the unit with a space only when a unit exists. A Resolved summary then reads, for
    /// example, "Fp1: 12.5 uV at 3.25 s (sample #650, nearest recorded sample)".
    /// </summary>
    private static string UnitSuffix(string unit) =>
        string.IsNullOrWhiteSpace(unit) ? string.Empty : " " + unit.Trim();
}
