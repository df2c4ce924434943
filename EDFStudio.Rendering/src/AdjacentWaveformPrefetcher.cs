using EDFStudio.Core.Edf;
using EDFStudio.Core.Signals;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// Asks the decoded-sample cache to warm the read windows of the requested
/// visible channels, stopping after the first channel whose prefetch loaded
/// data.
/// </summary>
public sealed class AdjacentWaveformPrefetcher
    : IWaveformPrefetcher
{
    private readonly IDecodedWindowCache _cache;

    public AdjacentWaveformPrefetcher(IDecodedWindowCache cache)
    {
        _cache = cache
            ?? throw new ArgumentNullException(nameof(cache));
    }

    /// <summary>
    /// Cancels only the cache's speculative work for the document, not foreground reads.
    /// </summary>
    public void Cancel(RecordingDocumentId documentId)
    {
        _cache.CancelSpeculative(documentId);
    }

    public async Task PrefetchAsync(
        WaveformPrefetchRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Channels are tried in request order; a channel with no valid read plan is skipped rather
        // than ending the loop.
        foreach (VisibleChannelWindow channel in request.Signal.Channels)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!WaveformReadPlanner.TryCreate(
                    channel,
                    request.Signal.Window,
                    out WaveformReadPlan? plan)
                || plan is null)
            {
                continue;
            }

            if (await PrefetchChannelAsync(
                    request,
                    channel,
                    plan,
                    cancellationToken).ConfigureAwait(false))
            {
                // Stops after the first channel whose prefetch actually loaded data, so later
                // channels stay cold until another request reaches them.
                break;
            }
        }
    }

    private async Task<bool> PrefetchChannelAsync(
        WaveformPrefetchRequest request,
        VisibleChannelWindow channel,
        WaveformReadPlan plan,
        CancellationToken cancellationToken)
    {
        DecodedWindowPrefetchResult result =
            await _cache.PrefetchPhysicalAsync(
                request.Signal.DocumentId,
                request.Document.FilePath,
                channel.ChannelIndex,
                plan.ReadWindow,
                plan.StartSample,
                plan.SampleCount,
                cancellationToken).ConfigureAwait(false);

        // Any result other than Cached, such as data already available, lets the loop move on to the
        // next channel.
        return result == DecodedWindowPrefetchResult.Cached;
    }
}
