using System.Globalization;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Pure formatting of the active spectrum into a clipboard payload: a context summary and a
/// two-column frequency/value table. Formatting only — no live session, file, or platform clipboard.
/// </summary>
public static class FrequencyAnalysisClipboard
{
    /// <summary>
    /// Returns an empty summary and table unless the state is resolved with at least one spectrum
    /// value, so loading, error and unavailable states never put partial text on the clipboard.
    /// </summary>
    public static MeasurementClipboardPayload Build(FrequencyAnalysisState state, string recordingName, string recordingPath)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (!state.IsResolved || state.Spectrum.Count == 0)
        {
            return new MeasurementClipboardPayload(string.Empty, string.Empty);
        }

        return new MeasurementClipboardPayload(Summary(state, recordingName, recordingPath), Table(state));
    }

    /// <summary>
    /// A readable summary of the analysis context: recording, source, channel, range, duration, sample
    /// rate, window, transform length, resolution, settings, and the dominant bin when one exists.
    /// </summary>
    public static string Summary(FrequencyAnalysisState state, string recordingName, string recordingPath)
    {
        ArgumentNullException.ThrowIfNull(state);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Frequency analysis");

        if (!string.IsNullOrWhiteSpace(recordingName))
        {
            sb.Append("Recording: ").AppendLine(recordingName);
        }

        if (!string.IsNullOrWhiteSpace(recordingPath))
        {
            sb.Append("Source: ").AppendLine(recordingPath);
        }

        // Falls back to the index form, e.g. "CH3", when no label is known; the index is always
        // printed after it as well.
        var label = string.IsNullOrEmpty(state.ChannelLabel) ? $"CH{state.ChannelIndex}" : state.ChannelLabel;
        sb.Append("Channel: ").Append(label).Append(" (#").Append(state.ChannelIndex.ToString(Inv)).AppendLine(")");

        sb.Append($"Selected range: {Num(state.RegionStartSeconds)} s to {Num(state.RegionEndSeconds)} s ");
        sb.Append($"(duration {Num(state.RegionDurationSeconds)} s)").AppendLine();

        sb.Append($"Sample rate: {Num(state.SampleRate)} Hz").AppendLine();
        // Counts are formatted with the invariant culture so copied text reads the same on every
        // machine locale.
        sb.Append(Inv, $"Samples: {state.SampleCount}   Transform length: {state.TransformLength}");
        // The resolution is computed here from sample rate and transform length rather than read
        // from the state, and is left out entirely when either is unusable.
        if (FrequencyResolutionHz(state) is { } resolution)
        {
            sb.Append($"   Frequency resolution: {Num(resolution)} Hz");
        }

        sb.AppendLine();

        // Config is null for loading and empty states, so the detrend, window and normalization
        // lines appear only when a result carried one.
        var config = state.Config;
        if (config is not null)
        {
            sb.Append(Inv, $"Detrend: {config.Detrend}   Window: {config.Window}   Zero-padding: {config.ZeroPadding}").AppendLine();
            sb.Append(Inv, $"Spectrum: one-sided {config.Normalization} ({UnitForDisplay(state.SpectrumUnit)})").AppendLine();
        }

        if (state.Dominant.Found)
        {
            sb.Append($"Dominant bin: {Num(state.Dominant.FrequencyHz)} Hz = {Num(state.Dominant.Value)} {UnitForDisplay(state.SpectrumUnit)}").AppendLine();
        }
        else
        {
            sb.AppendLine("Dominant bin: none");
        }

        // Strips only the final line break so the summary can be joined to the table without a
        // blank line between them.
        return sb.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>Two tab-separated columns, frequency then value; oversized spectra still copy fully.</summary>
    public static string Table(FrequencyAnalysisState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var sb = new System.Text.StringBuilder();
        // Rows end with a bare '\n' rather than the platform newline, unlike the summary, which
        // uses AppendLine.
        sb.Append("Frequency (Hz)\tValue (").Append(UnitForDisplay(state.SpectrumUnit)).Append(')').Append('\n');
        // Uses the shorter of the two lists, so mismatched lengths drop trailing rows instead of
        // throwing.
        var count = Math.Min(state.Frequencies.Count, state.Spectrum.Count);
        for (var i = 0; i < count; i++)
        {
            // "R" round-trip formatting keeps every digit so pasted values parse back to the same
            // doubles.
            sb.Append(state.Frequencies[i].ToString("R", Inv));
            sb.Append('\t');
            sb.Append(state.Spectrum[i].ToString("R", Inv));
            sb.Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>Frequency resolution in Hz: sample rate divided by the transform length; null when unknown.</summary>
    public static double? FrequencyResolutionHz(FrequencyAnalysisState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Zero or negative length, or a NaN, infinite or non-positive rate, yields null rather
        // than an infinite or NaN resolution. Example: 256 Hz over 1024 points gives 0.25 Hz.
        if (state.TransformLength <= 0 || !double.IsFinite(state.SampleRate) || state.SampleRate <= 0)
        {
            return null;
        }

        return state.SampleRate / state.TransformLength;
    }

    /// <summary>
    /// Blank units read "unit not specified" instead of empty parentheses.
    /// </summary>
    private static string UnitForDisplay(string unit) => string.IsNullOrWhiteSpace(unit) ? "unit not specified" : unit;

    // A measurement number, never a presentation figure, so nothing it is printed beside is rounded.
    private static string Num(double value) => NumericPresentationPolicy.FullPrecision(value);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
