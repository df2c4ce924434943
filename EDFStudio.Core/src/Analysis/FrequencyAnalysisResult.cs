using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Analysis;

/// <summary>
/// The deterministic result of one frequency analysis: the request identity, the per-channel
/// spectra, and the overall status. <see cref="Channels"/> is read-only after construction.
/// </summary>
public sealed class FrequencyAnalysisResult
{
    /// <summary>
    /// Channels are copied into a new array, so the caller's list can change afterwards without
    /// affecting this result.
    /// </summary>
    public FrequencyAnalysisResult(
        FrequencyAnalysisStatus status,
        RecordingDocumentId documentId,
        SelectedTimeRegion region,
        long sessionRevision,
        FrequencyAnalysisConfig config,
        IReadOnlyList<ChannelSpectrumResult> channels)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(channels);

        Status = status;
        DocumentId = documentId;
        Region = region;
        SessionRevision = sessionRevision;
        Config = config;
        Channels = Array.AsReadOnly([.. channels]);
    }

    public FrequencyAnalysisStatus Status { get; }

    public RecordingDocumentId DocumentId { get; }

    public SelectedTimeRegion Region { get; }

    /// <summary>
    /// Echoed unchanged from the request.
    /// </summary>
    public long SessionRevision { get; }

    public FrequencyAnalysisConfig Config { get; }

    public IReadOnlyList<ChannelSpectrumResult> Channels { get; }

    /// <summary>True when at least one channel produced a spectrum estimate.</summary>
    public bool IsResolved => Status == FrequencyAnalysisStatus.Resolved;

    /// <summary>
    /// Has no channels. It is returned before any reader is opened, when nothing in the request has
    /// samples.
    /// </summary>
    public static FrequencyAnalysisResult Unavailable(
        RecordingDocumentId documentId,
        SelectedTimeRegion region,
        long sessionRevision,
        FrequencyAnalysisConfig config) =>
        new(FrequencyAnalysisStatus.Unavailable, documentId, region, sessionRevision, config, Array.Empty<ChannelSpectrumResult>());
}
