/*
 * Turns a finished frequency-analysis result into immutable panel state that both hosts and the
 * clipboard formatter read. Instances come only from the Empty field, the Loading factory, or
 * FromResult, because the constructor is private. FromResult reduces the result's first channel:
 * it maps the channel status to a kind, finds the dominant bin only for a resolved spectrum, and
 * picks a display message for unavailable or error cases. Summary then renders a one-line status
 * string chosen by that kind.
 */
using System.Collections.ObjectModel;
using EDFStudio.Core.Analysis;
using EDFStudio.Core.Measurements;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// The dominant spectrum bin — the largest finite bin, skipping the DC term (index 0) — or
/// <see cref="None"/>. Consumers bind to presence, never a zero row.
/// </summary>
public sealed class DominantBin
{
    /// <summary>
    /// Index -1 and NaN values mark absence, so callers test Found rather than comparing against a
    /// zero frequency or value.
    /// </summary>
    public static readonly DominantBin None = new(found: false, index: -1, frequencyHz: double.NaN, value: double.NaN);

    /// <summary>
    /// Private so that None and Find are the only sources of a bin, which keeps Found consistent
    /// with the other three values.
    /// </summary>
    private DominantBin(bool found, int index, double frequencyHz, double value)
    {
        Found = found;
        Index = index;
        FrequencyHz = frequencyHz;
        Value = value;
    }

    public bool Found { get; }
    public int Index { get; }
    public double FrequencyHz { get; }
    public double Value { get; }

    /// <summary>
    /// Returns the first bin holding the largest finite value, starting from index 1. For example,
    /// frequencies [0,1,2,3] and spectrum [9,2,NaN,2] skip the DC value 9 and the NaN, and the tie
    /// at 2 keeps index 1 because the comparison is strict. The result is 1 Hz with value 2.
    /// </summary>
    public static DominantBin Find(IReadOnlyList<double> frequencies, IReadOnlyList<double> spectrum)
    {
        ArgumentNullException.ThrowIfNull(frequencies);
        ArgumentNullException.ThrowIfNull(spectrum);

        // Only indices present in both lists are scanned. If the lists have fewer than two shared
        // entries, the loop never runs and None is returned.
        var count = Math.Min(frequencies.Count, spectrum.Count);
        var best = -1;
        var bestValue = double.NegativeInfinity;
        // Starting at 1 excludes the DC term, which would otherwise dominate any signal with a
        // nonzero mean.
        for (var i = 1; i < count; i++)
        {
            var value = spectrum[i];
            if (!double.IsFinite(value))
            {
                continue;
            }

            // Any finite value beats negative infinity, so the first finite bin always becomes the
            // starting candidate.
            if (value > bestValue)
            {
                bestValue = value;
                best = i;
            }
        }

        // When every non-DC bin is NaN or infinite, best stays -1 and the result is None.
        return best < 0 ? None : new DominantBin(true, best, frequencies[best], spectrum[best]);
    }
}

/// <summary>
/// The viewer-neutral frequency-analysis panel state, reduced from an immutable
/// <see cref="FrequencyAnalysisResult"/> for the presented region. One panel serves both hosts, so
/// selecting a region in the viewer or the classic shell produces the same spectrum, the same
/// dominant-bin behaviour, and the same clipboard text. Empty and loading states are distinct.
/// </summary>
public sealed class FrequencyAnalysisState
{
    /// <summary>
    /// This must stay above Empty, because static initializers run in textual order. Empty reads
    /// NoValues and would receive null lists if it were initialized first.
    /// </summary>
    private static readonly IReadOnlyList<double> NoValues = new ReadOnlyCollection<double>(Array.Empty<double>());

    private FrequencyAnalysisState(
        FrequencyAnalysisKind kind,
        double regionStartSeconds,
        double regionEndSeconds,
        long sessionRevision,
        int channelIndex,
        string channelLabel,
        string unit,
        double sampleRate,
        int selectedChannelCount,
        int transformLength,
        long sampleCount,
        string spectrumUnit,
        FrequencyAnalysisConfig? config,
        IReadOnlyList<double> frequencies,
        IReadOnlyList<double> spectrum,
        DominantBin dominant,
        int segmentCount,
        double frequencyResolutionHz,
        IReadOnlyList<BandPowerResult> bandPowers,
        string? message)
    {
        Kind = kind;
        RegionStartSeconds = regionStartSeconds;
        RegionEndSeconds = regionEndSeconds;
        SessionRevision = sessionRevision;
        ChannelIndex = channelIndex;
        ChannelLabel = channelLabel;
        Unit = unit;
        SampleRate = sampleRate;
        SelectedChannelCount = selectedChannelCount;
        TransformLength = transformLength;
        SampleCount = sampleCount;
        SpectrumUnit = spectrumUnit;
        Config = config;
        Frequencies = frequencies;
        Spectrum = spectrum;
        Dominant = dominant;
        SegmentCount = segmentCount;
        FrequencyResolutionHz = frequencyResolutionHz;
        BandPowers = bandPowers;
        Message = message;
    }

    public FrequencyAnalysisKind Kind { get; }
    public double RegionStartSeconds { get; }
    public double RegionEndSeconds { get; }
    /// <summary>
    /// The absolute value keeps a reversed region positive; a start of 12.5 s and an end of 10 s
    /// give 2.5 s. In the Empty state both ends are NaN, so the duration is NaN too.
    /// </summary>
    public double RegionDurationSeconds => Math.Abs(RegionEndSeconds - RegionStartSeconds);
    public long SessionRevision { get; }

    public int ChannelIndex { get; }
    /// <summary>The analyzed channel's trimmed actual label, or empty when only the index is known.</summary>
    public string ChannelLabel { get; }
    public string Unit { get; }
    public double SampleRate { get; }
    public int SelectedChannelCount { get; }
    public int TransformLength { get; }
    public long SampleCount { get; }
    public string SpectrumUnit { get; }
    public FrequencyAnalysisConfig? Config { get; }
    public IReadOnlyList<double> Frequencies { get; }
    public IReadOnlyList<double> Spectrum { get; }
    public DominantBin Dominant { get; }
    public int SegmentCount { get; }
    public double FrequencyResolutionHz { get; }
    public IReadOnlyList<BandPowerResult> BandPowers { get; }

    /// <summary>The unavailable/error reason for display, or null when a spectrum is present.</summary>
    public string? Message { get; }

    /// <summary>False only for the true empty state; loading is distinct from empty.</summary>
    public bool HasContent => Kind != FrequencyAnalysisKind.Empty;

    /// <summary>
    /// FrequencyAnalysisClipboard.Build copies text only when this is true and the spectrum is
    /// non-empty; every other kind yields an empty payload.
    /// </summary>
    public bool IsResolved => Kind == FrequencyAnalysisKind.Resolved;

    /// <summary>
    /// Sample rate is NaN and transform length is 0 here, so FrequencyResolutionHz in the clipboard
    /// formatter returns null for a loading state. A null label is stored as empty, which makes the
    /// summary fall back to "CH" plus the index.
    /// </summary>
    public static FrequencyAnalysisState Loading(
        double startSeconds,
        double endSeconds,
        long sessionRevision,
        int channelIndex,
        string channelLabel,
        int selectedChannelCount)
        => new(
            FrequencyAnalysisKind.Loading,
            startSeconds,
            endSeconds,
            sessionRevision,
            channelIndex,
            channelLabel ?? string.Empty,
            string.Empty,
            double.NaN,
            selectedChannelCount,
            transformLength: 0,
            sampleCount: 0,
            spectrumUnit: string.Empty,
            config: null,
            NoValues,
            NoValues,
            DominantBin.None,
            segmentCount: 0,
            double.NaN,
            Array.Empty<BandPowerResult>(),
            message: null);

    /// <summary>
    /// Only the first channel of the result is reduced, and any further channels are ignored; the
    /// request factory places a single channel in each request.
    /// </summary>
    public static FrequencyAnalysisState FromResult(FrequencyAnalysisResult result, int selectedChannelCount)
    {
        ArgumentNullException.ThrowIfNull(result);

        var channel = result.Channels.Count > 0 ? result.Channels[0] : null;
        if (channel is null)
        {
            // With no channel, the index is -1 and the label is empty, but the region, revision
            // and config are kept so the state still identifies which selection it answers.
            return new FrequencyAnalysisState(
                FrequencyAnalysisKind.Unavailable,
                result.Region.Start.Seconds,
                result.Region.End.Seconds,
                result.SessionRevision,
                channelIndex: -1,
                channelLabel: string.Empty,
                unit: string.Empty,
                double.NaN,
                selectedChannelCount,
                transformLength: 0,
                sampleCount: 0,
                spectrumUnit: string.Empty,
                result.Config,
                NoValues,
                NoValues,
                DominantBin.None,
                segmentCount: 0,
                double.NaN,
                Array.Empty<BandPowerResult>(),
                "No channel was analyzed for the selected region.");
        }

        // Any status other than Resolved or Error, including values added later, is shown as
        // unavailable.
        var kind = channel.Status switch
        {
            ChannelSpectrumStatus.Resolved => FrequencyAnalysisKind.Resolved,
            ChannelSpectrumStatus.Error => FrequencyAnalysisKind.Error,
            _ => FrequencyAnalysisKind.Unavailable
        };

        // Error and unavailable spectra are never searched, so Dominant.Found is true only for a
        // resolved state.
        var dominant = kind == FrequencyAnalysisKind.Resolved
            ? DominantBin.Find(channel.Frequencies, channel.Spectrum)
            : DominantBin.None;

        // The channel's own reason takes priority over the fixed text, and a resolved state keeps
        // Message null, as its documentation requires.
        var message = kind switch
        {
            FrequencyAnalysisKind.Unavailable => channel.Reason ?? "No spectrum for the selected region.",
            FrequencyAnalysisKind.Error => channel.Reason ?? "The spectrum could not be computed.",
            _ => null
        };

        return new FrequencyAnalysisState(
            kind,
            result.Region.Start.Seconds,
            result.Region.End.Seconds,
            result.SessionRevision,
            channel.ChannelIndex,
            channel.Label,
            channel.Unit,
            channel.SampleRate,
            selectedChannelCount,
            channel.TransformLength,
            channel.SampleCount,
            channel.SpectrumUnit,
            result.Config,
            channel.Frequencies,
            channel.Spectrum,
            dominant,
            channel.SegmentCount,
            channel.FrequencyResolutionHz,
            channel.BandPowers,
            message);
    }

    /// <summary>An accessible one-line summary suitable for the viewer status strip.</summary>
    public string Summary
    {
        get
        {
            // The label and number are used when a label exists; otherwise only the index is
            // shown, for example "CH3".
            var channel = string.IsNullOrEmpty(ChannelLabel) ? $"CH{ChannelIndex}" : $"{ChannelLabel} (#{ChannelIndex})";
            var duration = TimeDeltaFormat.ConciseDuration(RegionDurationSeconds);
            // The Unavailable and Error arms print only Message, so the channel text and duration
            // are ignored there. The Empty kind falls through to the default arm and produces an
            // empty string.
            return Kind switch
            {
                FrequencyAnalysisKind.Loading => $"Frequency analysis: computing for {channel} over {duration}…",
                FrequencyAnalysisKind.Resolved when Dominant.Found =>
                    $"Frequency analysis: {channel} over {duration} — dominant {NumericPresentationPolicy.Display(Dominant.FrequencyHz)} Hz",
                FrequencyAnalysisKind.Resolved => $"Frequency analysis: {channel} over {duration}",
                FrequencyAnalysisKind.Unavailable => $"Frequency analysis unavailable — {Message}",
                FrequencyAnalysisKind.Error => $"Frequency analysis error — {Message}",
                _ => string.Empty
            };
        }
    }

    /// <summary>
    /// Channel index -1, a revision of 0 and NaN region bounds mark the true empty state, which
    /// HasContent reports as false.
    /// </summary>
    public static readonly FrequencyAnalysisState Empty = new(
        FrequencyAnalysisKind.Empty,
        double.NaN,
        double.NaN,
        0,
        -1,
        string.Empty,
        string.Empty,
        double.NaN,
        0,
        0,
        0,
        string.Empty,
        config: null,
        NoValues,
        NoValues,
        DominantBin.None,
        segmentCount: 0,
        double.NaN,
        Array.Empty<BandPowerResult>(),
        message: null);
}
