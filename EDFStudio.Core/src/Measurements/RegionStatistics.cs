/*
 * Computes summary statistics per channel over a selected time region, reading samples in
 * fixed-size chunks. A RegionStatisticsRequest holds the document, file path, region, session
 * revision and channels with their sample ranges. RegionStatisticsService.CalculateAsync handles
 * all channels one after another inside a single ExecuteAsync call. Each channel becomes a
 * Resolved, Unavailable or Error ChannelStatisticsResult, and an overall status is derived from
 * them. Results repeat the request's document, region and revision, so callers can match them to
 * the request that produced them. Cancellation is thrown rather than returned as a result.
 */
using System.Collections.ObjectModel;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Measurements;

/// <summary>
/// One channel to measure. AlignedRange is read as a half-open span [StartSample, EndSample). A
/// null label or unit becomes an empty string, and no other value is checked here.
/// </summary>
public sealed class RegionStatisticsChannel
{
    public RegionStatisticsChannel(
        int channelIndex,
        string label,
        string unit,
        double sampleRate,
        long totalSampleCount,
        bool isAnnotation,
        SampleRange alignedRange)
    {
        ChannelIndex = channelIndex;
        Label = label ?? string.Empty;
        Unit = unit ?? string.Empty;
        SampleRate = sampleRate;
        TotalSampleCount = totalSampleCount;
        IsAnnotation = isAnnotation;
        AlignedRange = alignedRange;
    }

    public int ChannelIndex { get; }
    public string Label { get; }
    public string Unit { get; }
    public double SampleRate { get; }
    public long TotalSampleCount { get; }
    public bool IsAnnotation { get; }
    public SampleRange AlignedRange { get; }
}

public sealed class RegionStatisticsRequest
{
    public RegionStatisticsRequest(
        RecordingDocumentId documentId,
        string filePath,
        SelectedTimeRegion region,
        long sessionRevision,
        IReadOnlyList<RegionStatisticsChannel> channels)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(channels);
        DocumentId = documentId;
        FilePath = filePath;
        Region = region;
        SessionRevision = sessionRevision;
        // Copying the channels into a new list keeps later changes to the caller's list out of the
        // request.
        Channels = new ReadOnlyCollection<RegionStatisticsChannel>(channels.ToList());
    }

    public RecordingDocumentId DocumentId { get; }
    public string FilePath { get; }
    public SelectedTimeRegion Region { get; }
    public long SessionRevision { get; }
    public IReadOnlyList<RegionStatisticsChannel> Channels { get; }
}

/// <summary>
/// The factories take the channel fields from the request and the channel. Only Resolved carries
/// statistics, and only Unavailable and Error carry a reason.
/// </summary>
public sealed class ChannelStatisticsResult
{
    private ChannelStatisticsResult(
        ChannelStatisticsStatus status,
        RecordingDocumentId documentId,
        int channelIndex,
        string label,
        string unit,
        SelectedTimeRegion region,
        SampleRange alignedRange,
        SignalStatistics? statistics,
        string? reason)
    {
        Status = status;
        DocumentId = documentId;
        ChannelIndex = channelIndex;
        Label = label;
        Unit = unit;
        Region = region;
        AlignedRange = alignedRange;
        Statistics = statistics;
        Reason = reason;
    }

    public ChannelStatisticsStatus Status { get; }
    public RecordingDocumentId DocumentId { get; }
    public int ChannelIndex { get; }
    public string Label { get; }
    public string Unit { get; }
    public SelectedTimeRegion Region { get; }
    public SampleRange AlignedRange { get; }
    public SignalStatistics? Statistics { get; }
    public string? Reason { get; }
    public bool IsResolved => Status == ChannelStatisticsStatus.Resolved;

    public static ChannelStatisticsResult Resolved(
        RegionStatisticsRequest request,
        RegionStatisticsChannel channel,
        SignalStatistics statistics) =>
        new(ChannelStatisticsStatus.Resolved, request.DocumentId, channel.ChannelIndex, channel.Label, channel.Unit,
            request.Region, channel.AlignedRange, statistics, null);

    public static ChannelStatisticsResult Unavailable(
        RegionStatisticsRequest request,
        RegionStatisticsChannel channel,
        string reason) =>
        new(ChannelStatisticsStatus.Unavailable, request.DocumentId, channel.ChannelIndex, channel.Label, channel.Unit,
            request.Region, channel.AlignedRange, null, reason);

    public static ChannelStatisticsResult Error(
        RegionStatisticsRequest request,
        RegionStatisticsChannel channel,
        string reason) =>
        new(ChannelStatisticsStatus.Error, request.DocumentId, channel.ChannelIndex, channel.Label, channel.Unit,
            request.Region, channel.AlignedRange, null, reason);
}

public sealed class RegionStatisticsResult
{
    public RegionStatisticsResult(
        RegionStatisticsStatus status,
        RecordingDocumentId documentId,
        SelectedTimeRegion region,
        long sessionRevision,
        IReadOnlyList<ChannelStatisticsResult> channels)
    {
        ArgumentNullException.ThrowIfNull(documentId);
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(channels);
        Status = status;
        DocumentId = documentId;
        Region = region;
        SessionRevision = sessionRevision;
        Channels = new ReadOnlyCollection<ChannelStatisticsResult>(channels.ToList());
    }

    public RegionStatisticsStatus Status { get; }
    public RecordingDocumentId DocumentId { get; }
    public SelectedTimeRegion Region { get; }
    public long SessionRevision { get; }
    public IReadOnlyList<ChannelStatisticsResult> Channels { get; }
    public bool IsResolved => Status == RegionStatisticsStatus.Resolved;

    /// <summary>
    /// Has no channel results. CalculateAsync uses it when there is nothing to read.
    /// </summary>
    public static RegionStatisticsResult Unavailable(
        RecordingDocumentId documentId,
        SelectedTimeRegion region,
        long sessionRevision) =>
        new(RegionStatisticsStatus.Unavailable, documentId, region, sessionRevision, Array.Empty<ChannelStatisticsResult>());
}

public sealed class RegionStatisticsService : IRegionStatisticsService
{
    /// <summary>
    /// Each read covers at most this many samples of one channel.
    /// </summary>
    public const int ChunkSize = 65_536;
    private readonly IEdfReaderAccess _readerAccess;

    /// <summary>
    /// Wraps the factory in PerOperationEdfReaderAccess and delegates to the other constructor.
    /// </summary>
    public RegionStatisticsService(IEdfReaderFactory readerFactory)
        : this(new PerOperationEdfReaderAccess(readerFactory))
    {
    }

    public RegionStatisticsService(IEdfReaderAccess readerAccess)
    {
        _readerAccess = readerAccess ?? throw new ArgumentNullException(nameof(readerAccess));
    }

    public async Task<RegionStatisticsResult> CalculateAsync(
        RegionStatisticsRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Returns before any reader access when there are no channels or every range is empty.
        if (request.Channels.Count == 0 || request.Channels.All(c => c.AlignedRange.IsEmpty))
            return RegionStatisticsResult.Unavailable(request.DocumentId, request.Region, request.SessionRevision);

        return await _readerAccess.ExecuteAsync(
            request.DocumentId,
            request.FilePath,
            async (reader, token) =>
            {
                var results = new List<ChannelStatisticsResult>(request.Channels.Count);
                // Channels run in request order on the same reader, so the results line up with
                // request.Channels.
                foreach (var channel in request.Channels)
                {
                    token.ThrowIfCancellationRequested();
                    results.Add(await CalculateChannelAsync(reader, request, channel, token).ConfigureAwait(false));
                }
                // The overall status is Resolved if any channel resolved, otherwise Error if any
                // channel failed, otherwise Unavailable. For example, one Error together with one
                // Resolved channel yields Resolved.
                var status = results.Any(r => r.IsResolved)
                    ? RegionStatisticsStatus.Resolved
                    : results.Any(r => r.Status == ChannelStatisticsStatus.Error)
                        ? RegionStatisticsStatus.Error
                        : RegionStatisticsStatus.Unavailable;
                return new RegionStatisticsResult(status, request.DocumentId, request.Region, request.SessionRevision, results);
            },
            cancellationToken).ConfigureAwait(false);
    }

    private static async Task<ChannelStatisticsResult> CalculateChannelAsync(
        IEdfReader reader,
        RegionStatisticsRequest request,
        RegionStatisticsChannel channel,
        CancellationToken cancellationToken)
    {
        var range = channel.AlignedRange;
        if (range.IsEmpty)
            return ChannelStatisticsResult.Unavailable(request, channel, "The region selects no samples for this channel.");

        // The clock turns sample indices into times at this channel's rate, which is how each read
        // window is expressed.
        var clock = SampleClock.FromSampleRate(channel.SampleRate);
        var accumulator = new SignalStatisticsAccumulator();
        try
        {
            var start = range.StartSample;
            while (start < range.EndSample)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Chunk bounds stay within the range: [1000, 140000) is read as [1000, 66536),
                // [66536, 132072) and [132072, 140000).
                var chunkEnd = Math.Min(start + ChunkSize, range.EndSample);
                var window = new SignalWindow
                {
                    StartTimeSeconds = clock.ToTimeSeconds(start),
                    EndTimeSeconds = clock.ToTimeSeconds(chunkEnd),
                };
                var values = await reader.ReadPhysicalSamples(channel.ChannelIndex, window, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // A null or empty read adds nothing, but the loop still advances, so later chunks
                // are still read.
                if (values != null && values.Length > 0) accumulator.AddRange(values);
                start += ChunkSize;
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrowing stops the general catch below from turning cancellation into a channel
            // Error.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes an Error for this channel only, and values already
            // gathered for it are dropped. The remaining channels are still processed.
            return ChannelStatisticsResult.Error(request, channel, ex.Message);
        }

        // If every sample was non-finite, or none were read, the channel is Unavailable rather
        // than resolved with empty statistics.
        if (!accumulator.HasFinite)
            return ChannelStatisticsResult.Unavailable(request, channel, "No finite samples in the selected region.");
        return ChannelStatisticsResult.Resolved(request, channel, accumulator.ToStatistics());
    }
}
