using EDFStudio.App.ViewModels;
using EDFStudio.Core.Analysis;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Controls;

/// <summary>
/// Keeps the frequency-analysis state of the active document's selected region: each reschedule
/// starts an analysis only when the document, region, measurement revision or primary channel
/// moved, cancels the one before, and lets no outdated result replace a newer state.
/// </summary>
public sealed class FrequencyAnalysisRunner
{
    private readonly IFrequencyAnalysisService _service;
    private readonly object _gate = new();
    private AnalysisKey? _current;
    private CancellationTokenSource? _cancellation;
    private Task _pending = Task.CompletedTask;

    public FrequencyAnalysisRunner(IFrequencyAnalysisService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public FrequencyAnalysisState State { get; private set; } = FrequencyAnalysisState.Empty;

    /// <summary>Raised after <see cref="State"/> changed, on the thread that finished the work.</summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Brings the state up to the document's current selection; the returned task ends when that
    /// state is known. A null document, or one without a region or ordinary channel, is empty.
    /// </summary>
    public Task RescheduleAsync(RecordingDocument? document)
    {
        var request = document is null ? null : FrequencyAnalysisRequestFactory.TryCreate(document);
        var key = request is null
            ? null
            : new AnalysisKey(request.DocumentId, request.Region, request.SessionRevision, request.Channels[0].ChannelIndex);
        lock (_gate)
        {
            if (Equals(key, _current))
            {
                return _pending;
            }

            _cancellation?.Cancel();
            _cancellation = null;
            _current = key;
            if (request is null)
            {
                _pending = Task.CompletedTask;
                Publish(FrequencyAnalysisState.Empty);
                return _pending;
            }

            var channel = request.Channels[0];
            var selected = FrequencyAnalysisRequestFactory.SelectedOrdinaryChannelCount(document!);
            Publish(FrequencyAnalysisState.Loading(
                request.Region.Start.Seconds, request.Region.End.Seconds, request.SessionRevision,
                channel.ChannelIndex, channel.Label, selected));
            _cancellation = new CancellationTokenSource();
            _pending = RunAsync(request, key!, selected, _cancellation.Token);
            return _pending;
        }
    }

    private async Task RunAsync(FrequencyAnalysisRequest request, AnalysisKey key, int selected, CancellationToken token)
    {
        FrequencyAnalysisResult result;
        try
        {
            result = await _service.AnalyzeAsync(request, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            // A failure outside the per-channel work (e.g. the reader session is gone) still ends
            // the loading state, as an error of the requested channel.
            result = new FrequencyAnalysisResult(
                FrequencyAnalysisStatus.Error, request.DocumentId, request.Region, request.SessionRevision, request.Config,
                [ChannelSpectrumResult.Error(request, request.Channels[0], exception.Message)]);
        }

        lock (_gate)
        {
            if (!Equals(key, _current))
            {
                return;
            }

            Publish(FrequencyAnalysisState.FromResult(result, selected));
        }
    }

    private void Publish(FrequencyAnalysisState state)
    {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed record AnalysisKey(RecordingDocumentId DocumentId, EDFStudio.Core.Measurements.SelectedTimeRegion Region, long Revision, int ChannelIndex);
}
