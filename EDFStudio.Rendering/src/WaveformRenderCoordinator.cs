/*
 * Coordinates waveform rendering. Each Request bumps a generation counter under a shared lock,
 * cancels the previous foreground run, and then either reuses the last completed series or starts
 * an asynchronous prepare. Results, failures and reuse are all handed to the post action, which
 * applies them to the sink only if their generation is still the latest. After a render is
 * applied, a single background prefetch of the next window in the same scroll direction may be
 * started. A prefetch that completes too slowly turns prefetching off.
 */
using EDFStudio.Core.Diagnostics;
using EDFStudio.Core.Signals;
using EDFStudio.Core.Workspace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EDFStudio.Rendering;

/// <summary>
/// Ensures only the newest waveform request reaches the display sink.
/// Stale tasks are cancelled where possible and prevented from applying
/// if cancellation races.
/// </summary>
public sealed class WaveformRenderCoordinator : IDisposable
{
    /// <summary>
    /// A completed prefetch that takes longer than this marks storage as slow, and no further
    /// prefetches are scheduled.
    /// </summary>
    public static readonly TimeSpan DefaultSlowPrefetchThreshold = TimeSpan.FromMilliseconds(500);

    private readonly Func<WaveformRenderRequest, CancellationToken, Task<IReadOnlyList<WaveformSeries>>> _prepare;
    private readonly IWaveformRenderSink _sink;
    private readonly Action<Action> _post;
    private readonly IPerformanceMetrics _metrics;
    private readonly IWaveformPrefetcher? _prefetcher;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _slowPrefetchThreshold;
    private readonly object _gate = new();

    /// <summary>
    /// Incremented by Request, Cancel and Dispose. Work captured under an older value is dropped
    /// instead of being applied.
    /// </summary>
    private long _generation;
    private WaveformRenderRequest? _current;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The request and series of the last applied render. They are used both for reuse without
    /// preparing and as the "previous" request when choosing a prefetch direction.
    /// </summary>
    private WaveformRenderRequest? _lastCompleted;
    private IReadOnlyList<WaveformSeries>? _lastCompletedSeries;
    private WaveformPrefetchRequest? _prefetchTarget;
    private CancellationTokenSource? _prefetchCts;
    /// <summary>
    /// Once set, this flag stays set for the life of the coordinator. Neither Cancel nor Dispose
    /// clears it.
    /// </summary>
    private bool _prefetchSuppressedForSlowStorage;
    private bool _disposed;

    public WaveformRenderCoordinator(
        Func<WaveformRenderRequest, CancellationToken, Task<IReadOnlyList<WaveformSeries>>> prepare,
        IWaveformRenderSink sink,
        Action<Action> post,
        IPerformanceMetrics? metrics = null,
        IWaveformPrefetcher? prefetcher = null,
        TimeProvider? timeProvider = null,
        TimeSpan? slowPrefetchThreshold = null)
    {
        _prepare = prepare ?? throw new ArgumentNullException(nameof(prepare));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _post = post ?? throw new ArgumentNullException(nameof(post));
        _metrics = metrics ?? NullPerformanceMetrics.Instance;
        _prefetcher = prefetcher;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _slowPrefetchThreshold = slowPrefetchThreshold ?? DefaultSlowPrefetchThreshold;
        if (_slowPrefetchThreshold <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(slowPrefetchThreshold));
        }
    }

    public void Request(WaveformRenderRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        CancellationTokenSource? cts = null;
        IReadOnlyList<WaveformSeries>? reusableSeries = null;
        bool hadForegroundRender;
        long generation;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // If an equal request is already current, it is counted as coalesced and nothing is
            // restarted.
            if (_current != null && _current.Equals(request))
            {
                _metrics.RecordRenderRequest(RenderRequestOutcome.Coalesced);
                return;
            }

            _current = request;
            generation = ++_generation;
            // When the prepared data matches the last completed render and the presentation is
            // still current, the cached series is reused. Any in-flight render is cancelled
            // because this newer request supersedes it.
            if (_lastCompletedSeries != null &&
                request.HasSamePreparedDataAs(_lastCompleted) &&
                request.IsPresentationCurrent)
            {
                reusableSeries = _lastCompletedSeries;
                hadForegroundRender = _cts != null;
                _cts?.Cancel();
                _cts = null;
                _lastCompleted = request;
            }
            else
            {
                // A prefetch is kept only if the new request matches its target, so that it can
                // keep warming the data that is now being asked for.
                if (_prefetchTarget != null && !_prefetchTarget.MatchesForeground(request))
                {
                    CancelPrefetchLocked();
                }

                hadForegroundRender = _cts != null;
                _cts?.Cancel();
                _cts = cts = new CancellationTokenSource();
            }
        }

        // Metrics are recorded outside the lock. Superseded is counted only when a foreground
        // render was still running.
        if (hadForegroundRender)
        {
            _metrics.RecordRenderRequest(RenderRequestOutcome.Superseded);
        }
        _metrics.RecordRenderRequest(RenderRequestOutcome.Accepted);

        if (reusableSeries != null)
        {
            // Generation is checked again inside the posted callback, because a newer request may
            // arrive before the callback runs.
            _post(() =>
            {
                if (IsLatest(generation) && request.IsPresentationCurrent)
                {
                    _sink.ApplySeries(request, reusableSeries);
                    _metrics.RecordRenderRequest(RenderRequestOutcome.Completed);
                }
            });
            return;
        }

        _sink.ShowPreparing(request);
        _ = RunAsync(request, generation, cts!);
    }

    public void Cancel()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _generation++;
            _current = null;
            _cts?.Cancel();
            CancelPrefetchLocked();
            _lastCompleted = null;
            _lastCompletedSeries = null;
        }
    }

    private async Task RunAsync(
        WaveformRenderRequest request,
        long generation,
        CancellationTokenSource cts)
    {
        try
        {
            var series = await _prepare(request, cts.Token).ConfigureAwait(false);
            // This covers a prepare that ignores the token: its result is still treated as
            // cancelled rather than applied.
            cts.Token.ThrowIfCancellationRequested();

            _post(() =>
            {
                if (IsLatest(generation) && request.IsPresentationCurrent)
                {
                    _sink.ApplySeries(request, series);
                    _metrics.RecordRenderRequest(RenderRequestOutcome.Completed);
                    // SchedulePrefetch rechecks the generation under the lock, since this callback
                    // does not hold it.
                    SchedulePrefetch(request, generation, series);
                }
            });
        }
        catch (OperationCanceledException)
        {
            // This is reached for cancellation raised by either the prepare or the check above.
            // Nothing is posted to the sink.
            _metrics.RecordRenderRequest(RenderRequestOutcome.Cancelled);
        }
        catch (Exception ex)
        {
            // A failure is shown only for the latest generation, even if presentation has changed,
            // so that a stale failure never replaces newer output.
            _post(() =>
            {
                if (IsLatest(generation))
                {
                    _sink.ShowFailure(request, ex);
                    _metrics.RecordRenderRequest(RenderRequestOutcome.Failed);
                }
            });
        }
        finally
        {
            lock (_gate)
            {
                // The field is cleared only if it still holds this run's source. A newer Request
                // may already have installed its own source.
                if (ReferenceEquals(_cts, cts))
                {
                    _cts = null;
                }
            }
            cts.Dispose();
        }
    }

    private void SchedulePrefetch(
        WaveformRenderRequest request,
        long generation,
        IReadOnlyList<WaveformSeries> series)
    {
        WaveformPrefetchRequest? plan = null;
        CancellationTokenSource? cts = null;
        lock (_gate)
        {
            if (_disposed || generation != _generation)
            {
                return;
            }
            // The prior completed request is captured before being overwritten, because
            // TryCreatePrefetch compares the two to find the scroll step.
            var previous = _lastCompleted;
            _lastCompleted = request;
            _lastCompletedSeries = series;
            // Any earlier prefetch is cancelled before a new one is considered, so at most one
            // prefetch target is tracked.
            CancelPrefetchLocked();
            if (_prefetcher == null)
            {
                return;
            }
            if (_prefetchSuppressedForSlowStorage)
            {
                _metrics.RecordPrefetchSuppressed();
                return;
            }
            if (!TryCreatePrefetch(previous, request, out plan) || plan == null)
            {
                return;
            }

            _prefetchTarget = plan;
            _prefetchCts = cts = new CancellationTokenSource();
            _metrics.RecordPrefetchScheduled();
        }

        // The prefetch starts outside the lock. Its completion clears the fields only if they
        // still belong to it.
        _ = RunPrefetchAsync(plan, cts!);
    }

    private async Task RunPrefetchAsync(
        WaveformPrefetchRequest request,
        CancellationTokenSource cts)
    {
        long started = _timeProvider.GetTimestamp();
        try
        {
            await _prefetcher!.PrefetchAsync(request, cts.Token).ConfigureAwait(false);
            _metrics.RecordPrefetchCompleted();
            // Elapsed time is measured only for prefetches that succeed. Cancelled or failed runs
            // never trigger suppression.
            if (_timeProvider.GetElapsedTime(started) > _slowPrefetchThreshold)
            {
                lock (_gate)
                {
                    _prefetchSuppressedForSlowStorage = true;
                }
            }
        }
        catch (OperationCanceledException)
        {
            _metrics.RecordPrefetchCancelled();
        }
        catch
        {
            // Prefetching never changes visible state.
            _metrics.RecordWastedPrefetch();
        }
        finally
        {
            lock (_gate)
            {
                // Same ownership check as for the foreground source: a newer prefetch's target and
                // source are left untouched.
                if (ReferenceEquals(_prefetchCts, cts))
                {
                    _prefetchCts = null;
                    _prefetchTarget = null;
                }
            }
            cts.Dispose();
        }
    }

    private static bool TryCreatePrefetch(
        WaveformRenderRequest? previous,
        WaveformRenderRequest current,
        out WaveformPrefetchRequest? candidate)
    {
        candidate = null;
        // A prefetch is only planned when two consecutive renders differ solely in their start
        // time: same document, window duration, scale revision and channel list.
        if (previous?.Window == null || current.Window == null ||
            previous.Signal == null || current.Signal == null || current.Signal.IsEmpty ||
            !previous.DocumentId.Equals(current.DocumentId) ||
            !previous.Window.DurationSeconds.Equals(current.Window.DurationSeconds) ||
            previous.ScaleRevision != current.ScaleRevision ||
            !previous.VisibleChannels.SequenceEqual(current.VisibleChannels))
        {
            return false;
        }

        double duration = current.Window.DurationSeconds;
        double delta = current.Window.StartSeconds - previous.Window.StartSeconds;
        // The step must be non-zero within tolerance and no larger than one window. For example,
        // with duration 20, starts of 10 then 15 give delta 5, which qualifies, while starts of 10
        // then 35 give delta 25, a jump, so no prefetch is made.
        double tolerance = Math.Max(1e-9, duration * 1e-9);
        if (Math.Abs(delta) <= tolerance || Math.Abs(delta) > duration)
        {
            return false;
        }

        double recordingDuration = current.Document.State.RecordingDurationSeconds;
        if (!double.IsFinite(recordingDuration) || recordingDuration <= 0d)
        {
            return false;
        }

        // The prediction repeats the last step. Continuing the example, it gives a start of 20,
        // and a backward step from 15 to 10 gives 5. Negative starts are clamped to 0, and the
        // window is clamped to the recording length.
        double start = Math.Max(0d, current.Window.StartSeconds + delta);
        var window = ActiveTimeWindow.FromStartAndDuration(start, duration).ClampTo(recordingDuration);
        // At the edge of the recording, clamping can give back the current window, so there is
        // nothing new to fetch.
        if (window.Equals(current.Window))
        {
            return false;
        }

        var signal = VisibleSignalRequest.CreateInOrder(
            current.DocumentId,
            window,
            current.Document.Channels,
            current.Signal.Channels.Select(channel => channel.ChannelIndex));
        candidate = new WaveformPrefetchRequest(current.Document, signal);
        return true;
    }

    private void CancelPrefetchLocked()
    {
        var prefetch = _prefetchTarget;
        _prefetchTarget = null;
        if (prefetch != null)
        {
            // The prefetcher is told to cancel by document id, and the local token source is
            // cancelled as well.
            _prefetcher?.Cancel(prefetch.Signal.DocumentId);
        }
        _prefetchCts?.Cancel();
    }

    /// <summary>
    /// The lock makes the generation and disposal checks consistent with Request, Cancel and
    /// Dispose running on other threads.
    /// </summary>
    private bool IsLatest(long generation)
    {
        lock (_gate)
        {
            return !_disposed && generation == _generation;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Bumping the generation makes callbacks that are already posted, and any
            // SchedulePrefetch calls still pending, see themselves as stale. Later calls to
            // Request and Cancel return early.
            _generation++;
            _current = null;
            _cts?.Cancel();
            CancelPrefetchLocked();
            _lastCompleted = null;
            _lastCompletedSeries = null;
        }
    }
}
