/*
 * Computes one spectrum per selected channel of a recording. The request is first checked for
 * channels with a non-empty aligned range. The channel loop then runs inside the reader access's
 * ExecuteAsync for the document and file. Each channel passes a series of guards, reads its
 * physical samples over the aligned range (converted to seconds by a sample clock), and hands them
 * to SpectrumMath.Compute, which runs a periodogram or Welch estimate into a SpectrumComputation.
 * That raw result gets a display unit and band powers, then is frozen into a
 * ChannelSpectrumResult. Cancellation propagates as an exception, while other read or compute
 * exceptions become per-channel Error results.
 */
using System.Numerics;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Timing;

namespace EDFStudio.Core.Analysis;

/// <summary>Runs spectrum analysis through the per-document reader operation gate.</summary>
public sealed class FrequencyAnalysisService : IFrequencyAnalysisService
{
    /// <summary>
    /// The interactive sample cap per channel. Longer selections return
    /// <see cref="ChannelSpectrumStatus.Error"/> with an honest reason rather than computing.
    /// </summary>
    public const long MaxSampleCount = 4_194_304;

    /// <summary>The smallest selection (in samples) that yields a spectrum.</summary>
    public const int MinSampleCount = 2;

    /// <summary>
    /// Supplies the reader for each analysis; the service keeps no reader or per-request state of
    /// its own between calls.
    /// </summary>
    private readonly IEdfReaderAccess _readerAccess;

    /// <summary>
    /// Convenience overload that wraps the factory in a PerOperationEdfReaderAccess and delegates
    /// to the other constructor.
    /// </summary>
    public FrequencyAnalysisService(IEdfReaderFactory readerFactory)
        : this(new PerOperationEdfReaderAccess(readerFactory))
    {
    }

    public FrequencyAnalysisService(IEdfReaderAccess readerAccess)
    {
        _readerAccess = readerAccess ?? throw new ArgumentNullException(nameof(readerAccess));
    }

    public async Task<FrequencyAnalysisResult> AnalyzeAsync(FrequencyAnalysisRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked before any validation so an already-cancelled call never reaches the reader.
        cancellationToken.ThrowIfCancellationRequested();

        // Short-circuits without touching the reader. The Unavailable result carries no channel
        // entries, so no per-channel reasons are reported in this case.
        if (request.Channels.Count == 0 || request.Channels.All(static c => c.AlignedRange.IsEmpty))
        {
            return FrequencyAnalysisResult.Unavailable(request.DocumentId, request.Region, request.SessionRevision, request.Config);
        }

        // The whole channel loop runs inside one ExecuteAsync call, so every channel is read
        // through the same reader and token.
        return await _readerAccess.ExecuteAsync(
            request.DocumentId,
            request.FilePath,
            async (reader, token) =>
            {
                var results = new List<ChannelSpectrumResult>(request.Channels.Count);
                foreach (var channel in request.Channels)
                {
                    // Checked between channels; an exception here discards the results gathered so
                    // far instead of returning a partial result.
                    token.ThrowIfCancellationRequested();
                    // Channels are analyzed one after another, so the results keep the request's
                    // channel order.
                    results.Add(await AnalyzeChannelAsync(reader, request, channel, token).ConfigureAwait(false));
                }

                // Status precedence is Resolved, then Error, then Unavailable. For example,
                // channels [Unavailable, Error, Resolved] give Resolved; [Unavailable, Error] give
                // Error; all Unavailable give Unavailable.
                var status = results.Any(static r => r.IsResolved)
                    ? FrequencyAnalysisStatus.Resolved
                    : results.Any(static r => r.Status == ChannelSpectrumStatus.Error)
                        ? FrequencyAnalysisStatus.Error
                        : FrequencyAnalysisStatus.Unavailable;

                return new FrequencyAnalysisResult(
                    status,
                    request.DocumentId,
                    request.Region,
                    request.SessionRevision,
                    request.Config,
                    results);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each guard returns before any read. Too few samples counts as Unavailable, but exceeding
    /// MaxSampleCount counts as Error, which affects the overall status precedence.
    /// </summary>
    private static async Task<ChannelSpectrumResult> AnalyzeChannelAsync(
        IEdfReader reader,
        FrequencyAnalysisRequest request,
        FrequencyAnalysisChannel channel,
        CancellationToken cancellationToken)
    {
        if (channel.IsAnnotation)
        {
            return ChannelSpectrumResult.Unavailable(request, channel, "Annotation channels are not supported for frequency analysis.");
        }

        // NaN fails IsFinite. A positive finite rate is needed because it feeds the clock
        // conversion, the frequency axis and the resolution division.
        if (!double.IsFinite(channel.SampleRate) || channel.SampleRate <= 0d)
        {
            return ChannelSpectrumResult.Unavailable(request, channel, "The channel has an invalid or non-positive sample rate.");
        }

        var aligned = channel.AlignedRange;
        if (aligned.IsEmpty)
        {
            return ChannelSpectrumResult.Unavailable(request, channel, "The region selects no samples for this channel.");
        }

        // A count of 1 ends here, as Unavailable with the count in the reason.
        if (aligned.Count < MinSampleCount)
        {
            return ChannelSpectrumResult.Unavailable(request, channel, $"The region selects too few samples ({aligned.Count}) for a spectrum (minimum {MinSampleCount}).");
        }

        // Checked against the aligned count before reading, so an oversized selection is never
        // loaded into memory.
        if (aligned.Count > MaxSampleCount)
        {
            return ChannelSpectrumResult.Error(request, channel, $"The selection is too large ({aligned.Count} samples) for frequency analysis (maximum {MaxSampleCount}).");
        }

        double[] samples;
        try
        {
            // The reader takes a time window, so sample indices are converted to seconds. The
            // returned length can differ from aligned.Count, which is why the length is checked
            // again after the read and samples.Length is reported as SampleCount.
            var clock = SampleClock.FromSampleRate(channel.SampleRate);
            var window = new SignalWindow
            {
                StartTimeSeconds = clock.ToTimeSeconds(aligned.StartSample),
                EndTimeSeconds = clock.ToTimeSeconds(aligned.EndSample),
            };
            samples = await reader.ReadPhysicalSamples(channel.ChannelIndex, window, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation ends the whole analysis. Any other exception becomes this
            // channel's Error with the exception message.
            throw;
        }
        catch (Exception ex)
        {
            return ChannelSpectrumResult.Error(request, channel, ex.Message);
        }

        // The read may finish after cancellation was requested, so the token is checked again
        // before computing.
        cancellationToken.ThrowIfCancellationRequested();

        if (samples is null || samples.Length == 0)
        {
            return ChannelSpectrumResult.Unavailable(request, channel, "No samples were read for the selected region.");
        }

        if (samples.Length < MinSampleCount)
        {
            return ChannelSpectrumResult.Unavailable(request, channel, $"The region read too few samples ({samples.Length}) for a spectrum (minimum {MinSampleCount}).");
        }

        // Rejecting non-finite values here yields Error. SpectrumMath.Compute repeats the check,
        // but its Fail would surface as Unavailable.
        foreach (var sample in samples)
        {
            if (!double.IsFinite(sample))
            {
                return ChannelSpectrumResult.Error(request, channel, "The selected region contains non-finite (NaN or infinite) samples.");
            }
        }

        SpectrumComputation computation;
        try
        {
            computation = SpectrumMath.Compute(samples, channel.SampleRate, request.Config, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return ChannelSpectrumResult.Error(request, channel, ex.Message);
        }

        // A failed computation, such as a Welch segment longer than the selection, is Unavailable.
        // The fallback text covers a null reason.
        if (!computation.Success)
        {
            return ChannelSpectrumResult.Unavailable(request, channel, computation.Reason ?? "The spectrum could not be computed.");
        }

        var spectrumUnit = SpectrumMath.SpectrumUnit(request.Config.Normalization, channel.Unit);
        // Band powers integrate the computation's PSD values, not the displayed Spectrum, so they
        // do not depend on the chosen normalization.
        var bandPowers = SpectrumMath.ComputeBandPowers(computation, request.Config, channel.Unit);
        // The resolution uses the padded transform length. For example, 1000 samples at 256 Hz
        // padded to 1024 give 0.25 Hz; for Welch it is the padded segment length.
        return ChannelSpectrumResult.Resolved(
            request,
            channel,
            samples.Length,
            computation.TransformLength,
            computation.Frequencies,
            computation.Spectrum,
            spectrumUnit,
            computation.SegmentCount,
            computation.TransformLength > 0 ? channel.SampleRate / computation.TransformLength : double.NaN,
            bandPowers);
    }
}

/// <summary>The per-computation raw result, before labeling/freezing into the presentation model.</summary>
internal readonly struct SpectrumComputation
{
    /// <summary>
    /// Private so that instances come only from Ok or Fail, which keep Success and Reason
    /// consistent.
    /// </summary>
    private SpectrumComputation(bool success, double[] frequencies, double[] spectrum, int transformLength, int segmentCount, double[] powerSpectralDensity, string? reason)
    {
        Success = success;
        Frequencies = frequencies;
        Spectrum = spectrum;
        TransformLength = transformLength;
        SegmentCount = segmentCount;
        PowerSpectralDensity = powerSpectralDensity;
        Reason = reason;
    }

    /// <summary>
    /// When false, every array is empty and both lengths are zero.
    /// </summary>
    public bool Success { get; }

    /// <summary>
    /// Holds m/2 + 1 entries for a transform length m, the same length as Spectrum and
    /// PowerSpectralDensity.
    /// </summary>
    public double[] Frequencies { get; }

    public double[] Spectrum { get; }

    /// <summary>
    /// The possibly zero-padded FFT length m. For Welch it is the padded segment length, not the
    /// selection length.
    /// </summary>
    public int TransformLength { get; }

    public int SegmentCount { get; }

    /// <summary>The estimate's underlying PSD values, used for band-power integration.</summary>
    public double[] PowerSpectralDensity { get; }

    /// <summary>
    /// Set only by Fail.
    /// </summary>
    public string? Reason { get; }

    /// <summary>
    /// The arrays are stored as given; the caller should not change them afterwards.
    /// </summary>
    public static SpectrumComputation Ok(double[] frequencies, double[] spectrum, int transformLength, int segmentCount, double[] powerSpectralDensity) =>
        new(true, frequencies, spectrum, transformLength, segmentCount, powerSpectralDensity, reason: null);

    public static SpectrumComputation Fail(string reason) => new(false, Array.Empty<double>(), Array.Empty<double>(), 0, 0, Array.Empty<double>(), reason);
}

/// <summary>Deterministic spectrum computation: periodogram or Welch, projection, normalization.</summary>
internal static class SpectrumMath
{
    /// <summary>
    /// Any method value other than Welch falls through to the periodogram.
    /// </summary>
    public static SpectrumComputation Compute(
        double[] samples,
        double sampleRate,
        FrequencyAnalysisConfig config,
        CancellationToken cancellationToken = default)
    {
        // Reject non-finite samples before any transform — an FFT built on NaN/∞ would smear
        // it across every bin, so the channel is omitted rather than displayed.
        for (var i = 0; i < samples.Length; i++)
        {
            if (!double.IsFinite(samples[i]))
            {
                return SpectrumComputation.Fail("The selected region contains non-finite samples.");
            }
        }

        if (config.Method != SpectrumEstimationMethod.Welch)
        {
            return ComputePeriodogram(samples, sampleRate, config);
        }

        return ComputeWelch(samples, sampleRate, config, cancellationToken);
    }

    /// <summary>
    /// Treats the whole selection as one segment, so segmentCount is 1.
    /// </summary>
    private static SpectrumComputation ComputePeriodogram(double[] samples, double sampleRate, FrequencyAnalysisConfig config)
    {
        var n = samples.Length;
        // Detrending runs before windowing, so the window tapers the residual rather than the raw
        // offset.
        var detrended = Detrend(samples, config.Detrend);
        var window = BuildWindow(n, config.Window);
        // sumW compensates amplitude and sumW2 scales the PSD. A Hann window of length 1 has a
        // single zero weight and would fail here.
        var sumW = window.Sum();
        var sumW2 = window.Sum(static v => v * v);
        if (sumW <= 0d || sumW2 <= 0d)
        {
            return SpectrumComputation.Fail("The window has zero gain for this sample count.");
        }

        // For example, n = 1000 gives m = 1024. The buffer tail stays at Complex zero, so padding
        // only interpolates the axis.
        var m = config.ZeroPadding == SpectrumZeroPadding.NextPowerOfTwo ? Fft.NextPowerOfTwo(n) : n;
        var buffer = new Complex[m];
        for (var i = 0; i < n; i++)
        {
            buffer[i] = new Complex(detrended[i] * window[i], 0d);
        }

        var transform = Fft.Forward(buffer);
        return Project(transform, sampleRate, m, sumW, sumW2, config.Normalization, segmentCount: 1);
    }

    private static SpectrumComputation ComputeWelch(double[] samples, double sampleRate, FrequencyAnalysisConfig config, CancellationToken cancellationToken)
    {
        // Segment length is rounded half away from zero. For example, 2 s at 256 Hz gives 512,
        // while 0.003 s at 250 Hz gives 1 and fails the minimum.
        var segmentLength = (int)Math.Round(config.WelchSegmentDurationSeconds * sampleRate, MidpointRounding.AwayFromZero);
        if (segmentLength < FrequencyAnalysisService.MinSampleCount)
        {
            return SpectrumComputation.Fail("The Welch segment is too short (minimum 2 samples). Increase the segment duration.");
        }

        if (segmentLength > samples.Length)
        {
            return SpectrumComputation.Fail($"The selected region is shorter than the Welch segment ({segmentLength} samples). Reduce the segment duration or select a longer region.");
        }

        // The hop is the segment length minus the floored overlap. For example, 512 samples at 0.5
        // overlap give a hop of 256. An overlap fraction of 1 gives a hop of 0 and fails.
        var hop = segmentLength - (int)Math.Floor(segmentLength * config.WelchOverlapFraction);
        if (hop < 1)
        {
            return SpectrumComputation.Fail("The Welch overlap leaves no forward step.");
        }

        var m = config.ZeroPadding == SpectrumZeroPadding.NextPowerOfTwo ? Fft.NextPowerOfTwo(segmentLength) : segmentLength;
        // One-sided bins from DC through m/2, for example 257 bins when m = 512.
        var bins = m / 2 + 1;
        var accumulatedPsd = new double[bins];
        var freqs = new double[bins];

        var window = BuildWindow(segmentLength, config.Window);
        var sumW = window.Sum();
        var sumW2 = window.Sum(static v => v * v);
        if (sumW <= 0d || sumW2 <= 0d)
        {
            return SpectrumComputation.Fail("The window has zero gain for this Welch segment length.");
        }

        var segmentCount = 0;
        // Only segments that fit entirely are used, and trailing samples are dropped. For example,
        // 1000 samples with segments of 512 and a hop of 256 start at 0 and 256 only. At least one
        // segment always runs, because segmentLength does not exceed samples.Length.
        for (var start = 0; start + segmentLength <= samples.Length; start += hop)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var segment = new double[segmentLength];
            Array.Copy(samples, start, segment, 0, segmentLength);
            // Each segment is detrended on its own, so the trend is removed locally rather than
            // across the selection.
            var detrended = Detrend(segment, config.Detrend);

            var buffer = new Complex[m];
            for (var i = 0; i < segmentLength; i++)
            {
                buffer[i] = new Complex(detrended[i] * window[i], 0d);
            }

            var transform = Fft.Forward(buffer);
            for (var k = 0; k < bins; k++)
            {
                // Bins other than DC and Nyquist are doubled to fold in the negative frequencies.
                // A Nyquist bin exists only when m is even.
                var oneSided = (k == 0 || (m % 2 == 0 && k == m / 2)) ? 1d : 2d;
                // Per-segment one-sided PSD, |X|² / (fs · Σw²), summed here and averaged below.
                accumulatedPsd[k] += oneSided * transform[k].Magnitude * transform[k].Magnitude / (sampleRate * sumW2);
            }

            segmentCount++;
        }

        for (var k = 0; k < bins; k++)
        {
            freqs[k] = k * sampleRate / m;
            // segmentCount is at least 1 here, so the division is defined.
            accumulatedPsd[k] /= segmentCount;
        }

        var freqStep = sampleRate / m;
        var spectrum = new double[bins];
        for (var k = 0; k < bins; k++)
        {
            var isDcOrNyquist = k == 0 || (m % 2 == 0 && k == m / 2);
            var pointPsd = accumulatedPsd[k];
            // Power per bin is density times bin width. Amplitude is then recovered as √(2·power)
            // away from DC and Nyquist, instead of from Σw as in Project.
            var pointPower = pointPsd * freqStep;
            spectrum[k] = config.Normalization switch
            {
                SpectrumNormalization.Power => pointPower,
                SpectrumNormalization.PowerSpectralDensity => pointPsd,
                _ => Math.Sqrt(Math.Max(0d, isDcOrNyquist ? pointPower : 2d * pointPower)),
            };
        }

        // The averaged PSD is returned separately so band powers integrate density even when
        // Spectrum holds power or amplitude.
        return SpectrumComputation.Ok(freqs, spectrum, m, segmentCount, accumulatedPsd);
    }

    private static SpectrumComputation Project(Complex[] transform, double sampleRate, int m, double sumW, double sumW2, SpectrumNormalization normalization, int segmentCount)
    {
        var bins = m / 2 + 1;
        var freqs = new double[bins];
        var values = new double[bins];
        var psdValues = new double[bins];
        for (var k = 0; k < bins; k++)
        {
            // Bin k lies at k·fs/m. For example, fs = 256 and m = 1024 put bin 40 at 10 Hz.
            freqs[k] = k * sampleRate / m;
            var oneSided = (k == 0 || (m % 2 == 0 && k == m / 2)) ? 1d : 2d;
            // Dividing by Σw makes a sinusoid's peak read as its amplitude; the doubling restores
            // the energy folded from negative frequencies.
            var magnitude = oneSided * transform[k].Magnitude / sumW;
            psdValues[k] = oneSided * transform[k].Magnitude * transform[k].Magnitude / (sampleRate * sumW2);
            // Power squares the amplitude and halves it off DC and Nyquist, giving a sinusoid's
            // mean square (A²/2). DC and Nyquist are squared directly.
            values[k] = normalization switch
            {
                SpectrumNormalization.Power => k == 0 || (m % 2 == 0 && k == m / 2) ? magnitude * magnitude : magnitude * magnitude / 2d,
                SpectrumNormalization.PowerSpectralDensity => psdValues[k],
                _ => magnitude,
            };
        }

        return SpectrumComputation.Ok(freqs, values, m, segmentCount, psdValues);
    }

    /// <summary>
    /// Band powers and the resolved relative-power denominator. Power is the exact integral of
    /// the one-sided <see cref="SpectrumMath"/> PSD over each band's non-negative frequencies;
    /// the relative denominator is <see cref="FrequencyAnalysisConfig.RelativePowerLowerHz"/>–
    /// <see cref="FrequencyAnalysisConfig.RelativePowerUpperHz"/>. The unit is the channel's
    /// squared signal unit (or <see cref="string.Empty"/> when the channel has no known unit).
    /// </summary>
    public static IReadOnlyList<BandPowerResult> ComputeBandPowers(SpectrumComputation computation, FrequencyAnalysisConfig config, string channelUnit)
    {
        // At least two frequencies are needed to derive the bin spacing.
        if (!computation.Success || computation.Frequencies.Length < 2)
        {
            return Array.Empty<BandPowerResult>();
        }

        // The df is the (uniform) bin spacing on the one-sided axis.
        var df = computation.Frequencies[1] - computation.Frequencies[0];
        var denominatorLow = config.RelativePowerLowerHz;
        var denominatorHigh = config.RelativePowerUpperHz;
        var denominator = Integrate(computation, denominatorLow, denominatorHigh, df);
        // A whitespace-only unit is treated as unit-less here.
        var unit = string.IsNullOrWhiteSpace(channelUnit) ? string.Empty : channelUnit + "²";

        return config.Bands
            .Select(b =>
            {
                var power = Integrate(computation, b.LowerHz, b.UpperHz, df);
                // NaN rather than a division by zero when the denominator range holds no power.
                var relative = denominator > 0d ? power / denominator : double.NaN;
                return new BandPowerResult(b.Name, b.LowerHz, b.UpperHz, power, relative, denominatorLow, denominatorHigh, denominator, unit);
            })
            .ToArray();
    }

    /// <summary>
    /// Sums PSD·df over the half-open range [lower, upper). For example, df = 0.25 and a band of 8
    /// to 12 Hz covers 16 bins, from 8.0 to 11.75. An empty or inverted range gives 0.
    /// </summary>
    private static double Integrate(SpectrumComputation computation, double lower, double upper, double df)
    {
        if (upper <= lower)
        {
            return 0d;
        }

        double sum = 0d;
        for (var i = 0; i < computation.Frequencies.Length; i++)
        {
            if (computation.Frequencies[i] >= lower && computation.Frequencies[i] < upper)
            {
                sum += computation.PowerSpectralDensity[i] * df;
            }
        }

        return sum;
    }

    /// <summary>
    /// Amplitude keeps the channel unit, Power squares it, and PSD appends "/Hz". A unit-less
    /// channel gives "1/Hz" for PSD and an empty string otherwise.
    /// </summary>
    public static string SpectrumUnit(SpectrumNormalization normalization, string channelUnit)
    {
        var baseUnit = string.IsNullOrEmpty(channelUnit) ? string.Empty : channelUnit;
        return normalization switch
        {
            SpectrumNormalization.Power =>
                baseUnit.Length == 0 ? string.Empty : baseUnit + "²",
            SpectrumNormalization.PowerSpectralDensity =>
                baseUnit.Length == 0 ? "1/Hz" : baseUnit + "²/Hz",
            _ => baseUnit,
        };
    }

    /// <summary>
    /// Always returns a new array, so the caller's samples and segments are left untouched.
    /// </summary>
    private static double[] Detrend(double[] samples, SpectrumDetrend detrend)
    {
        var n = samples.Length;
        var result = new double[n];
        if (detrend == SpectrumDetrend.RemoveMean)
        {
            var mean = samples.Average();
            for (var i = 0; i < n; i++)
            {
                result[i] = samples[i] - mean;
            }
        }
        else if (detrend == SpectrumDetrend.RemoveLinear)
        {
            // Least-squares line fitted against the sample index, with x = i.
            double sumX = 0d, sumY = 0d, sumXX = 0d, sumXY = 0d;
            for (var i = 0; i < n; i++)
            {
                sumX += i;
                sumY += samples[i];
                sumXX += (double)i * i;
                sumXY += (double)i * samples[i];
            }

            // The denominator is zero only when n is 1; the slope then falls back to 0, leaving
            // the residual after removing the intercept.
            var denom = n * sumXX - sumX * sumX;
            var slope = denom != 0d ? (n * sumXY - sumX * sumY) / denom : 0d;
            var intercept = (sumY - slope * sumX) / n;
            for (var i = 0; i < n; i++)
            {
                result[i] = samples[i] - intercept - (slope * i);
            }
        }
        else
        {
            // With no detrending the data is still copied, so callers get a fresh array every
            // time.
            Array.Copy(samples, result, n);
        }

        return result;
    }

    /// <summary>
    /// Periodic Hann dividing by n, not n − 1. For example, n = 4 gives 0, 0.5, 1, 0.5. Any value
    /// other than Hann yields all-ones rectangular weights.
    /// </summary>
    private static double[] BuildWindow(int n, SpectrumWindow window)
    {
        var weights = new double[n];
        for (var i = 0; i < n; i++)
        {
            weights[i] = window == SpectrumWindow.Hann
                ? 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n)
                : 1d;
        }

        return weights;
    }
}
