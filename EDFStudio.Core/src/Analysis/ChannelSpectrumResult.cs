using EDFStudio.Core.Measurements;
using EDFStudio.Core.Timing;

namespace EDFStudio.Core.Analysis;

/// <summary>
/// The per-channel spectrum: the frequency axis, the spectrum values, the transform length
/// actually used (which may exceed the selection after zero padding), and the capped sample
/// context. All collections are read-only after construction.
/// </summary>
public sealed class ChannelSpectrumResult
{
    /// <summary>
    /// Only the Resolved, Unavailable and Error factories build instances, so every status arrives
    /// with a consistent set of fields.
    /// </summary>
    private ChannelSpectrumResult(
        ChannelSpectrumStatus status,
        Workspace.RecordingDocumentId documentId,
        string filePath,
        int channelIndex,
        string label,
        string unit,
        double sampleRate,
        SelectedTimeRegion region,
        SampleRange alignedRange,
        long sampleCount,
        int transformLength,
        IReadOnlyList<double> frequencies,
        IReadOnlyList<double> spectrum,
        string spectrumUnit,
        FrequencyAnalysisConfig config,
        int segmentCount,
        double frequencyResolutionHz,
        IReadOnlyList<BandPowerResult> bandPowers,
        string? reason)
    {
        Status = status;
        DocumentId = documentId;
        FilePath = filePath;
        ChannelIndex = channelIndex;
        Label = label;
        Unit = unit;
        SampleRate = sampleRate;
        Region = region;
        AlignedRange = alignedRange;
        SampleCount = sampleCount;
        TransformLength = transformLength;
        Frequencies = frequencies;
        Spectrum = spectrum;
        SpectrumUnit = spectrumUnit;
        Config = config;
        SegmentCount = segmentCount;
        FrequencyResolutionHz = frequencyResolutionHz;
        BandPowers = bandPowers;
        Reason = reason;
    }

    public ChannelSpectrumStatus Status { get; }

    public Workspace.RecordingDocumentId DocumentId { get; }

    public string FilePath { get; }

    public int ChannelIndex { get; }

    public string Label { get; }

    /// <summary>The channel's signal unit, when known (empty when unit-less).</summary>
    public string Unit { get; }

    public double SampleRate { get; }

    public SelectedTimeRegion Region { get; }

    /// <summary>The common channel-sample range the analysis covered for this channel.</summary>
    public SampleRange AlignedRange { get; }

    /// <summary>The number of samples actually read and analyzed (after clipping).</summary>
    public long SampleCount { get; }

    /// <summary>
    /// The FFT length actually used — <see langword="0"/> when not resolved. Larger than
    /// <see cref="SampleCount"/> after zero padding (a displayed, qualified detail); the
    /// segment length for Welch.
    /// </summary>
    public int TransformLength { get; }

    /// <summary>The frequency axis in hertz (non-negative frequencies only).</summary>
    public IReadOnlyList<double> Frequencies { get; }

    /// <summary>The per-frequency spectrum values, in <see cref="SpectrumUnit"/>.</summary>
    public IReadOnlyList<double> Spectrum { get; }

    /// <summary>The display unit of the spectrum values (e.g. "µV", "µV²", "µV²/Hz").</summary>
    public string SpectrumUnit { get; }

    public FrequencyAnalysisConfig Config { get; }

    /// <summary>The number of segments used (1 for the periodogram; ≥ 1 for Welch).</summary>
    public int SegmentCount { get; }

    /// <summary>The frequency resolution in hertz (the bin spacing).</summary>
    public double FrequencyResolutionHz { get; }

    /// <summary>The per-band and relative band powers, resolved against the configured bands.</summary>
    public IReadOnlyList<BandPowerResult> BandPowers { get; }

    /// <summary>A user-facing reason this channel produced no estimate, when not resolved.</summary>
    public string? Reason { get; }

    /// <summary>True when this channel produced a spectrum estimate.</summary>
    public bool IsResolved => Status == ChannelSpectrumStatus.Resolved;

    /// <summary>
    /// The double arrays are wrapped, not copied, so the caller must not write to them afterwards.
    /// Band powers are copied. Resolution defaults to NaN when the caller does not supply one.
    /// </summary>
    public static ChannelSpectrumResult Resolved(
        FrequencyAnalysisRequest request,
        FrequencyAnalysisChannel channel,
        long sampleCount,
        int transformLength,
        double[] frequencies,
        double[] spectrum,
        string spectrumUnit,
        int segmentCount = 1,
        double frequencyResolutionHz = double.NaN,
        IReadOnlyList<BandPowerResult>? bandPowers = null)
    {
        return new ChannelSpectrumResult(
            ChannelSpectrumStatus.Resolved,
            request.DocumentId,
            request.FilePath,
            channel.ChannelIndex,
            channel.Label,
            channel.Unit,
            channel.SampleRate,
            request.Region,
            channel.AlignedRange,
            sampleCount,
            transformLength,
            frequencies: FreezeList(frequencies),
            spectrum: FreezeList(spectrum),
            spectrumUnit,
            request.Config,
            segmentCount,
            frequencyResolutionHz,
            FreezeList(bandPowers ?? Array.Empty<BandPowerResult>()),
            reason: null);
    }

    /// <summary>
    /// Nothing was read here, so SampleCount reports the aligned range's count. The spectrum unit
    /// falls back to the channel unit, with zero segments and NaN resolution.
    /// </summary>
    public static ChannelSpectrumResult Unavailable(FrequencyAnalysisRequest request, FrequencyAnalysisChannel channel, string reason)
    {
        return new ChannelSpectrumResult(
            ChannelSpectrumStatus.Unavailable,
            request.DocumentId,
            request.FilePath,
            channel.ChannelIndex,
            channel.Label,
            channel.Unit,
            channel.SampleRate,
            request.Region,
            channel.AlignedRange,
            channel.AlignedRange.Count,
            transformLength: 0,
            Empty,
            Empty,
            channel.Unit,
            request.Config,
            segmentCount: 0,
            frequencyResolutionHz: double.NaN,
            bandPowers: Array.Empty<BandPowerResult>(),
            reason);
    }

    /// <summary>
    /// Has the same field shape as Unavailable and differs only in status. It is used for read
    /// failures, non-finite data and oversized selections.
    /// </summary>
    public static ChannelSpectrumResult Error(FrequencyAnalysisRequest request, FrequencyAnalysisChannel channel, string reason)
    {
        return new ChannelSpectrumResult(
            ChannelSpectrumStatus.Error,
            request.DocumentId,
            request.FilePath,
            channel.ChannelIndex,
            channel.Label,
            channel.Unit,
            channel.SampleRate,
            request.Region,
            channel.AlignedRange,
            channel.AlignedRange.Count,
            transformLength: 0,
            Empty,
            Empty,
            channel.Unit,
            request.Config,
            segmentCount: 0,
            frequencyResolutionHz: double.NaN,
            bandPowers: Array.Empty<BandPowerResult>(),
            reason);
    }

    /// <summary>
    /// One shared read-only empty list backs the frequency and spectrum axes of every non-resolved
    /// result.
    /// </summary>
    private static readonly IReadOnlyList<double> Empty = FreezeList(Array.Empty<double>());

    /// <summary>
    /// Arrays bind to this overload, which wraps the given array instead of copying it.
    /// </summary>
    private static IReadOnlyList<double> FreezeList(double[] values) => Array.AsReadOnly(values);

    /// <summary>
    /// The spread copies into a new array, so later changes to the source list do not show through.
    /// </summary>
    private static IReadOnlyList<T> FreezeList<T>(IReadOnlyList<T> values) => Array.AsReadOnly([.. values]);
}
