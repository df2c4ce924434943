/*
 * Reads the recorded amplitude at the sample nearest a requested time on one channel. A
 * SampleValueRequest carries the channel's rate, sample count, unit and session revision.
 * SampleValueResolver.ResolveAsync rejects annotation channels and invalid inputs without reading
 * anything. It then maps the time to a clamped sample index, reads a one-sample window through
 * reader access, and picks the value out of the returned array. Read outcomes, including
 * cancellation and exceptions, come back as a SampleValueResult that repeats the request's
 * identity and revision.
 */
using EDFStudio.Core.Edf;
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Core.Measurements;

public sealed class SampleValueRequest
{
    public SampleValueRequest(
        RecordingDocumentId documentId,
        string filePath,
        ChannelReference channel,
        TimePosition requestedTime,
        double sampleRate,
        string unit,
        long totalSampleCount,
        bool isAnnotation,
        long sessionRevision)
    {
        // Only the references are checked. The channel index, rate, count and time are checked by
        // ResolveAsync, which reports problems as Unavailable.
        ArgumentNullException.ThrowIfNull(documentId);
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(unit);
        DocumentId = documentId;
        FilePath = filePath;
        Channel = channel;
        RequestedTime = requestedTime;
        SampleRate = sampleRate;
        Unit = unit;
        TotalSampleCount = totalSampleCount;
        IsAnnotation = isAnnotation;
        SessionRevision = sessionRevision;
    }

    public RecordingDocumentId DocumentId { get; }
    public string FilePath { get; }
    public ChannelReference Channel { get; }
    public TimePosition RequestedTime { get; }
    public double SampleRate { get; }
    public string Unit { get; }
    public long TotalSampleCount { get; }
    public bool IsAnnotation { get; }
    public long SessionRevision { get; }
}

/// <summary>
/// The factories shown always set Policy to NearestSample. Check Status or IsResolved before using
/// SampleIndex or Amplitude.
/// </summary>
public sealed class SampleValueResult
{
    private SampleValueResult(
        SampleValueStatus status,
        RecordingDocumentId documentId,
        ChannelReference channel,
        TimePosition requestedTime,
        long sessionRevision,
        TimePosition resolvedTime,
        long sampleIndex,
        AmplitudeValue amplitude,
        string unit,
        double sampleRate,
        SampleSelectionPolicy policy,
        string? message)
    {
        Status = status;
        DocumentId = documentId;
        Channel = channel;
        RequestedTime = requestedTime;
        SessionRevision = sessionRevision;
        ResolvedTime = resolvedTime;
        SampleIndex = sampleIndex;
        Amplitude = amplitude;
        Unit = unit;
        SampleRate = sampleRate;
        Policy = policy;
        Message = message;
    }

    public SampleValueStatus Status { get; }
    public RecordingDocumentId DocumentId { get; }
    public ChannelReference Channel { get; }
    public TimePosition RequestedTime { get; }
    public long SessionRevision { get; }
    public bool IsResolved => Status == SampleValueStatus.Resolved;
    public TimePosition ResolvedTime { get; }
    public long SampleIndex { get; }
    public AmplitudeValue Amplitude { get; }
    public string Unit { get; }
    public double SampleRate { get; }
    public SampleSelectionPolicy Policy { get; }
    public string? Message { get; }

    public static SampleValueResult Resolved(
        SampleValueRequest request,
        TimePosition resolvedTime,
        long sampleIndex,
        AmplitudeValue amplitude)
    {
        ArgumentNullException.ThrowIfNull(request);
        return new SampleValueResult(SampleValueStatus.Resolved, request.DocumentId, request.Channel, request.RequestedTime,
            request.SessionRevision, resolvedTime, sampleIndex, amplitude, request.Unit, request.SampleRate,
            SampleSelectionPolicy.NearestSample, null);
    }

    public static SampleValueResult Unavailable(SampleValueRequest request, string message) =>
        Failed(request, SampleValueStatus.Unavailable, message);

    public static SampleValueResult Error(SampleValueRequest request, string message) =>
        Failed(request, SampleValueStatus.Error, message);

    public static SampleValueResult Cancelled(SampleValueRequest request) =>
        Failed(request, SampleValueStatus.Cancelled, "Measurement value resolution was cancelled.");

    private static SampleValueResult Failed(SampleValueRequest request, SampleValueStatus status, string message)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A failed result has SampleIndex -1, a default Amplitude, and ResolvedTime equal to
        // RequestedTime.
        return new SampleValueResult(status, request.DocumentId, request.Channel, request.RequestedTime,
            request.SessionRevision, request.RequestedTime, -1, default, request.Unit, request.SampleRate,
            SampleSelectionPolicy.NearestSample, message);
    }
}

/// <summary>
/// Resolves a requested time to the nearest recorded sample. Times more than half a sample beyond
/// the recording are rejected rather than clamped to its end.
/// </summary>
public sealed class SampleValueResolver : ISampleValueResolver
{
    private readonly IEdfReaderAccess _readerAccess;

    public SampleValueResolver(IEdfReaderFactory readerFactory)
        : this(new PerOperationEdfReaderAccess(readerFactory))
    {
    }

    public SampleValueResolver(IEdfReaderAccess readerAccess)
    {
        _readerAccess = readerAccess ?? throw new ArgumentNullException(nameof(readerAccess));
    }

    public async Task<SampleValueResult> ResolveAsync(SampleValueRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // These checks run in order and return before any file access. The first check that fails
        // supplies the message.
        if (request.IsAnnotation)
            return SampleValueResult.Unavailable(request, "Annotation channels have no measurable amplitude.");
        if (request.Channel.ChannelIndex < 0)
            return SampleValueResult.Unavailable(request, "Measurement target is not a valid channel.");
        if (!double.IsFinite(request.SampleRate) || request.SampleRate <= 0)
            return SampleValueResult.Unavailable(request, "The channel has no valid sample rate.");
        if (request.TotalSampleCount <= 0)
            return SampleValueResult.Unavailable(request, "The recording has no samples for this channel.");

        var sampleRate = request.SampleRate;
        var sampleCount = request.TotalSampleCount;
        var lastSampleIndex = sampleCount - 1;
        var requestedSeconds = request.RequestedTime.Seconds;
        // For example, 1000 samples at 250 Hz give a duration of 4 s, with the last sample at
        // 3.996 s. With a 0.002 s tolerance, 4.002 s is accepted and 4.003 s is rejected.
        var durationSeconds = sampleCount / sampleRate;
        // Allow half a sample beyond the recording end; anything further is rejected.
        if (requestedSeconds > durationSeconds + BoundaryToleranceSeconds(sampleRate))
            return SampleValueResult.Unavailable(request, "The requested time is beyond the recording.");

        var clock = SampleClock.FromSampleRate(sampleRate);
        // The time is capped at the duration before rounding, and the index is clamped into [0,
        // last]. For example, 4.001 s caps to 4.0 s, gives index 1000, clamps to 999 and resolves
        // to 3.996 s. A negative time clamps to index 0.
        var nearestIndex = clock.ToSampleIndex(Math.Min(requestedSeconds, durationSeconds), SampleRounding.Nearest);
        var targetIndex = Math.Clamp(nearestIndex, 0, lastSampleIndex);
        var resolvedTime = TimePosition.FromSeconds(clock.ToTimeSeconds(targetIndex));

        // The window spans exactly one sample period starting at the target sample.
        var acquisitionWindow = new SignalWindow
        {
            StartTimeSeconds = clock.ToTimeSeconds(targetIndex),
            EndTimeSeconds = clock.ToTimeSeconds(targetIndex + 1),
        };
        // The offset is the target's position in the array the read returns, taking that array to
        // begin at firstSample.
        var fileStart = acquisitionWindow.GetSampleRange(sampleRate).Item1;
        var firstSample = Math.Max(0, fileStart);
        var offset = targetIndex - firstSample;

        try
        {
            var values = await _readerAccess.ExecuteAsync(
                request.DocumentId,
                request.FilePath,
                (reader, token) => reader.ReadPhysicalSamples(request.Channel.ChannelIndex, acquisitionWindow, token),
                cancellationToken).ConfigureAwait(false);
            // An empty read or an offset outside the array returns Unavailable instead of indexing
            // out of bounds.
            if (values is null || values.Length == 0 || offset < 0 || offset >= values.Length)
                return SampleValueResult.Unavailable(request, "No recorded sample is available at this position.");
            var value = values[offset];
            // A NaN or infinite value is reported as Unavailable rather than resolved.
            if (!double.IsFinite(value))
                return SampleValueResult.Unavailable(request, "The recorded sample value is not available.");
            return SampleValueResult.Resolved(request, resolvedTime, targetIndex,
                AmplitudeValue.Create(value, request.Unit));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is returned as a Cancelled result, unlike RegionStatisticsService,
            // which rethrows it.
            return SampleValueResult.Cancelled(request);
        }
        catch (Exception ex)
        {
            // Any other exception becomes an Error result carrying the exception message.
            return SampleValueResult.Error(request, ex.Message);
        }
    }

    /// <summary>
    /// Half of one sample period, such as 0.002 s at 250 Hz.
    /// </summary>
    private static double BoundaryToleranceSeconds(double sampleRate) => 0.5 / sampleRate;
}
