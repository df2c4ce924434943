/*
 * Runs update checks by fetching a channel's feed and its ".signature" companion, verifying the
 * signature, parsing the feed, rejecting anything older than the stored high-water mark, and
 * picking the newest release above the current version. CheckAsync works under a lock. It hands
 * back a still-running task for an equal request; otherwise it cancels the previous check and
 * starts a new one tagged with an increasing generation number. Failures caught in RunCheckAsync
 * become an UpdateCheckResult instead of a thrown exception. Only a check whose generation is
 * still current when it finishes updates LastPublishedResult, and Dispose advances the generation
 * so later completions never publish.
 */
using System.Linq;

namespace EDFStudio.App.Updates;

/// <summary>Coordinates one verified feed fetch at a time.</summary>
public sealed class UpdateDiscoveryService : IUpdateDiscoveryService, System.IDisposable
{
    private readonly IUpdateFeedTransport _transport;
    private readonly IUpdateFeedSignatureVerifier _signatureVerifier;
    private readonly UpdateFeedParser _parser;
    private readonly UpdateDiscoveryOptions _options;
    private readonly IUpdateHighWaterMarkStore _highWaterMarks;
    private readonly System.TimeProvider _timeProvider;
    private readonly System.Func<System.Guid> _operationIdFactory;
    /// <summary>
    /// Guards _active, _generation, _disposed and the write of LastPublishedResult, which the
    /// caller's thread and finishing checks both touch.
    /// </summary>
    private readonly object _gate = new();
    private ActiveCheck? _active;
    /// <summary>
    /// Raised once per started check and once by Dispose; a finishing check publishes only while
    /// its captured value still equals this field.
    /// </summary>
    private long _generation;
    private bool _disposed;

    public UpdateDiscoveryService(IUpdateFeedTransport transport, IUpdateFeedSignatureVerifier signatureVerifier, UpdateFeedParser parser, UpdateDiscoveryOptions options, IUpdateHighWaterMarkStore? highWaterMarks = null, System.TimeProvider? timeProvider = null, System.Func<System.Guid>? operationIdFactory = null)
    {
        _transport = transport ?? throw new System.ArgumentNullException(nameof(transport));
        _signatureVerifier = signatureVerifier ?? throw new System.ArgumentNullException(nameof(signatureVerifier));
        _parser = parser ?? throw new System.ArgumentNullException(nameof(parser));
        _options = options ?? throw new System.ArgumentNullException(nameof(options));

        _options.Validate();
        _highWaterMarks = highWaterMarks ?? new InMemoryUpdateHighWaterMarkStore();
        _timeProvider = timeProvider ?? System.TimeProvider.System;
        _operationIdFactory = operationIdFactory ?? System.Guid.NewGuid;
    }

    public UpdateCheckResult? LastPublishedResult { get; private set; }

    public System.Threading.Tasks.Task<UpdateCheckResult> CheckAsync(UpdateCheckRequest request, System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(request);
        lock (_gate)
        {
            System.ObjectDisposedException.ThrowIf(_disposed, this);

            // Requests are matched with ==, so an equal request joins the running task instead of
            // restarting the fetch.
            if (_active is { Task: { IsCompleted: false } running } && _active.Request == request)
                return running;

            // The superseded check sees cancellation and ends as Cancelled, but its result is not
            // published because the generation moves on below.
            _active?.Cancellation.Cancel();
            _active?.Cancellation.Dispose();

            var generation = ++_generation;
            var operationId = _operationIdFactory();
            // Linking means either the caller's token or a later CheckAsync or Dispose can stop
            // this check.
            var source = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // If the check completes without yielding, its publishing lock re-enters on this
            // thread (Monitor is reentrant), and _active below then holds an already finished
            // check that the next call replaces.
            var task = RunCheckAsync(request, operationId, generation, source.Token);
            _active = new ActiveCheck(request, task, source, generation);
            return task;
        }
    }

    private async System.Threading.Tasks.Task<UpdateCheckResult> RunCheckAsync(UpdateCheckRequest request, System.Guid operationId, long generation, System.Threading.CancellationToken cancellationToken)
    {
        UpdateCheckResult result;
        try
        {
            var feedUri = _options.FeedFor(request.Channel);
            var feed = await _transport.GetAsync(feedUri, cancellationToken).ConfigureAwait(false);
            // The signature lives beside the feed, for example ".../stable.json" becomes
            // ".../stable.json.signature".
            var signature = await _transport.GetAsync(new System.Uri(feedUri.AbsoluteUri + ".signature"), cancellationToken).ConfigureAwait(false);
            // Cancellation is checked again after both downloads so a stopped check never reaches
            // verification.
            cancellationToken.ThrowIfCancellationRequested();

            // The key id reported by the verifier is passed on so the parser can check the feed
            // against the key that signed it.
            if (!_signatureVerifier.TryVerify(feed, signature, out var keyId))
            {
                result = Result(request, operationId, UpdateCheckStatus.SecurityRejected, "The update information could not be verified.", "feed-signature-invalid");
            }
            else
            {
                var parsed = _parser.Parse(feed, request.Channel, keyId);
                result = EvaluateVerifiedFeed(request, operationId, parsed);
            }
        }
        catch (System.OperationCanceledException)
        {
            result = Result(request, operationId, UpdateCheckStatus.Cancelled, "Update check stopped.", "cancelled");
        }
        catch (UpdateTransportException ex)
        {
            // Security failures are reported as rejections, TooLarge as an unsupported feed, and
            // any other transport failure as temporary.
            result = ex.Failure == UpdateTransportFailure.Security
                ? Result(request, operationId, UpdateCheckStatus.SecurityRejected, "The update location was rejected for security reasons.", "transport-security")
                : Result(request, operationId, ex.Failure == UpdateTransportFailure.TooLarge ? UpdateCheckStatus.UnsupportedFeed : UpdateCheckStatus.TemporaryFailure, ex.Failure == UpdateTransportFailure.TooLarge ? "The update information is not in a supported format." : "Updates cannot be checked right now. Try again later.", ex.Failure == UpdateTransportFailure.TooLarge ? "feed-too-large" : "network-temporary");
        }
        catch (UpdateFeedFormatException ex)
        {
            // These four parser categories mean the feed is well formed but not meant for this
            // application, so they count as security rejections.
            var trust = ex.Category is "trust-mismatch" or "wrong-channel" or "untrusted-download" or "wrong-artifact";
            result = Result(request, operationId, trust ? UpdateCheckStatus.SecurityRejected : UpdateCheckStatus.UnsupportedFeed, trust ? "The update information did not match this application." : "The update information is not in a supported format.", trust ? "feed-trust-mismatch" : "feed-format-unsupported");
        }
        catch (System.Exception)
        {
            result = Result(request, operationId, UpdateCheckStatus.TemporaryFailure, "Updates cannot be checked right now. Try again later.", "unexpected-temporary");
        }

        lock (_gate)
        {
            // A result from a superseded or disposed check is still returned to its own awaiter
            // but never becomes LastPublishedResult.
            if (!_disposed && generation == _generation)
            {
                LastPublishedResult = result;
                if (_active?.Generation == generation) { _active.Cancellation.Dispose(); _active = null; }
            }
        }

        return result;
    }

    private UpdateCheckResult EvaluateVerifiedFeed(UpdateCheckRequest request, System.Guid operationId, ParsedUpdateFeed feed)
    {
        // The highest version is taken over all releases, previews included, so the high-water
        // mark is the same for both kinds of request.
        var highest = feed.Releases.Max(r => r.Version);
        var mark = _highWaterMarks.Get(request.Channel);
        // Because && binds tighter than ||, with a mark of sequence 5 and version 2.0 a feed is
        // rejected at sequence 4, at sequence 5 with highest 2.1, or at sequence 6 with highest
        // 1.9, while sequence 6 with 2.1 passes.
        if (mark is not null && (feed.Sequence < mark.Sequence || highest < mark.HighestVersion || feed.Sequence == mark.Sequence && highest != mark.HighestVersion))
            return Result(request, operationId, UpdateCheckStatus.SecurityRejected, "The update information is older than previously verified information.", "feed-replay-rejected");
        // The mark advances before a release is chosen, even when the result is NoUpdate.
        _highWaterMarks.Set(request.Channel, new UpdateHighWaterMark(feed.Sequence, highest));

        // Stable requests skip preview versions, and preview requests consider every release.
        var candidate = feed.Releases
            .Where(r => request.Channel == UpdateChannel.Preview || !r.Version.IsPreview)
            .Where(r => r.Version > request.CurrentVersion)
            .OrderByDescending(r => r.Version)
            .FirstOrDefault();

        return candidate is null
            ? Result(request, operationId, UpdateCheckStatus.NoUpdate, "EDF Workbench is up to date.", "no-update")
            : Result(request, operationId, UpdateCheckStatus.UpdateAvailable, $"EDF Workbench {candidate.Version} is available.", "update-available", candidate);
    }

    /// <summary>
    /// Every result is stamped with the injected time provider's UTC now, so tests can fix the
    /// timestamp.
    /// </summary>
    private UpdateCheckResult Result(UpdateCheckRequest request, System.Guid operationId, UpdateCheckStatus status, string message, string category, UpdateRelease? release = null) =>
        new(operationId, request.Channel, request.Intent, status, _timeProvider.GetUtcNow(), message, category, release);

    /// <summary>
    /// Bumping the generation keeps a running check from publishing after disposal, and repeated
    /// calls return early.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _generation++;
            _active?.Cancellation.Cancel();
            _active?.Cancellation.Dispose();
            _active = null;
        }
    }

    /// <summary>
    /// Ties the running task to its request, its cancellation source and the generation it was
    /// started with.
    /// </summary>
    private sealed record ActiveCheck(UpdateCheckRequest Request, System.Threading.Tasks.Task<UpdateCheckResult> Task, System.Threading.CancellationTokenSource Cancellation, long Generation);
}

/// <summary>
/// The message is fixed, and Category carries the reason that RunCheckAsync maps to a status.
/// </summary>
public sealed class UpdateFeedFormatException : System.Exception
{
    public UpdateFeedFormatException(string category) : base("The update feed is not supported.") => Category = category;
    public string Category { get; }
}
