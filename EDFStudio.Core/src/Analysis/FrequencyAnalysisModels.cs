/*
 * Holds the immutable inputs for a frequency analysis. FrequencyAnalysisConfig collects the
 * spectrum settings, with defaults of mean removal, a Hann window, amplitude normalization, no
 * zero padding, a one-sided periodogram, 2-second Welch segments at 0.5 overlap and a 0.5 to 45 Hz
 * relative-power range. Its constructor rejects out-of-range numbers before storing anything.
 * FrequencyAnalysisRequest ties a document, file path, time region and session revision to a
 * snapshot of channel descriptions. When no config is given, the request falls back to the shared
 * default config.
 */
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Analysis;

public sealed class FrequencyAnalysisConfig
{
    /// <summary>
    /// There are five named bands in Hz, and neighbouring bands share their edges at 4, 8, 13 and
    /// 30.
    /// </summary>
    public static IReadOnlyList<FrequencyBandDefinition> DefaultBands { get; } =
    [
        new("Delta", 0.5, 4), new("Theta", 4, 8), new("Alpha", 8, 13), new("Beta", 13, 30), new("Gamma", 30, 45)
    ];
    /// <summary>
    /// Built entirely from the parameter defaults and shared by every request created without a
    /// config. Every property on it is get-only.
    /// </summary>
    public static FrequencyAnalysisConfig Default { get; } = new();
    public FrequencyAnalysisConfig(
        SpectrumDetrend detrend = SpectrumDetrend.RemoveMean,
        SpectrumWindow window = SpectrumWindow.Hann,
        SpectrumNormalization normalization = SpectrumNormalization.Amplitude,
        SpectrumZeroPadding zeroPadding = SpectrumZeroPadding.None,
        bool oneSided = true,
        SpectrumEstimationMethod method = SpectrumEstimationMethod.Periodogram,
        double welchSegmentDurationSeconds = 2,
        double welchOverlapFraction = 0.5,
        IReadOnlyList<FrequencyBandDefinition>? bands = null,
        double relativePowerLowerHz = 0.5,
        double relativePowerUpperHz = 45)
    {
        // NaN and infinities fail the IsFinite checks. The segment duration must be above zero,
        // and the overlap fraction must lie in [0, 1), so 1.0 throws.
        if (!double.IsFinite(welchSegmentDurationSeconds) || welchSegmentDurationSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(welchSegmentDurationSeconds));
        if (!double.IsFinite(welchOverlapFraction) || welchOverlapFraction < 0 || welchOverlapFraction >= 1) throw new ArgumentOutOfRangeException(nameof(welchOverlapFraction));
        // The lower bound may be 0. The upper bound must be strictly greater, so 0.5 paired with
        // 0.5 throws. The bands themselves are not checked here.
        if (!double.IsFinite(relativePowerLowerHz) || relativePowerLowerHz < 0) throw new ArgumentOutOfRangeException(nameof(relativePowerLowerHz));
        if (!double.IsFinite(relativePowerUpperHz) || relativePowerUpperHz <= relativePowerLowerHz) throw new ArgumentOutOfRangeException(nameof(relativePowerUpperHz));
        Detrend=detrend; Window=window; Normalization=normalization; ZeroPadding=zeroPadding; OneSided=oneSided; Method=method;
        WelchSegmentDurationSeconds=welchSegmentDurationSeconds; WelchOverlapFraction=welchOverlapFraction;
        // A null bands argument selects DefaultBands. The list is copied, so later changes to the
        // caller's list do not reach the config.
        Bands=(bands ?? DefaultBands).ToList().AsReadOnly(); RelativePowerLowerHz=relativePowerLowerHz; RelativePowerUpperHz=relativePowerUpperHz;
    }
    public SpectrumDetrend Detrend { get; } public SpectrumWindow Window { get; } public SpectrumNormalization Normalization { get; }
    public SpectrumZeroPadding ZeroPadding { get; } public bool OneSided { get; }
    public SpectrumEstimationMethod Method { get; } public double WelchSegmentDurationSeconds { get; } public double WelchOverlapFraction { get; }
    public IReadOnlyList<FrequencyBandDefinition> Bands { get; } public double RelativePowerLowerHz { get; } public double RelativePowerUpperHz { get; }
}
/// <summary>
/// Null label or unit becomes an empty string. The sample rate, total count and aligned range are
/// stored without checks.
/// </summary>
public sealed class FrequencyAnalysisChannel
{ public FrequencyAnalysisChannel(int channelIndex,string label,string unit,double sampleRate,long totalSampleCount,bool isAnnotation,SampleRange alignedRange){ChannelIndex=channelIndex;Label=label??string.Empty;Unit=unit??string.Empty;SampleRate=sampleRate;TotalSampleCount=totalSampleCount;IsAnnotation=isAnnotation;AlignedRange=alignedRange;} public int ChannelIndex{get;} public string Label{get;} public string Unit{get;} public double SampleRate{get;} public long TotalSampleCount{get;} public bool IsAnnotation{get;} public SampleRange AlignedRange{get;} }
/// <summary>
/// A null document id, file path, region or channel list throws ArgumentNullException. The channel
/// list is copied into a read-only list, a null config becomes FrequencyAnalysisConfig.Default, and
/// the session revision is kept as given.
/// </summary>
public sealed class FrequencyAnalysisRequest
{ public FrequencyAnalysisRequest(RecordingDocumentId documentId,string filePath,SelectedTimeRegion region,long sessionRevision,IReadOnlyList<FrequencyAnalysisChannel> channels,FrequencyAnalysisConfig? config=null){ArgumentNullException.ThrowIfNull(documentId);ArgumentNullException.ThrowIfNull(filePath);ArgumentNullException.ThrowIfNull(region);ArgumentNullException.ThrowIfNull(channels);DocumentId=documentId;FilePath=filePath;Region=region;SessionRevision=sessionRevision;Channels=channels.ToList().AsReadOnly();Config=config??FrequencyAnalysisConfig.Default;} public RecordingDocumentId DocumentId{get;} public string FilePath{get;} public SelectedTimeRegion Region{get;} public long SessionRevision{get;} public IReadOnlyList<FrequencyAnalysisChannel> Channels{get;} public FrequencyAnalysisConfig Config{get;} }
