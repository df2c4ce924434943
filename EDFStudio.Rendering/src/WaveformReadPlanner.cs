/*
 * Plans which samples of one channel to read for a visible time window. TryCreate rounds the start
 * time down to a sample index and rejects channels with no samples or windows that start past the
 * end. TryFinish rounds the end time up and clamps it to the last sample. TryBuild turns the
 * inclusive index range into a count and a time span that falls on sample boundaries.
 */
using EDFStudio.Core.Edf;
using EDFStudio.Core.Signals;
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;
using System;

namespace EDFStudio.Rendering;

public static class WaveformReadPlanner
{
    public static bool TryCreate(
        VisibleChannelWindow channel,
        ActiveTimeWindow window,
        out WaveformReadPlan? plan)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(window);
        plan = null;

        if (channel.TotalSamples <= 0)
        {
            return false;
        }

        var clock = SampleClock.FromSampleRate(channel.SampleRate);
        long startSample = clock.ToSampleIndex(window.StartSeconds, SampleRounding.Floor);
        if (startSample >= channel.TotalSamples)
        {
            return false;
        }
        return TryFinish(channel, window, clock, startSample, out plan);
    }

    private static bool TryFinish(VisibleChannelWindow channel, ActiveTimeWindow window, SampleClock clock, long startSample, out WaveformReadPlan? plan)
    {
        plan = null;
        // Rounding the start down and the end up widens the range, so samples that are only partly
        // visible at either edge are still read.
        long endSample = Math.Min(
            clock.ToSampleIndex(window.EndSeconds, SampleRounding.Ceiling),
            channel.TotalSamples - 1);
        if (endSample < startSample)
        {
            return false;
        }

        return TryBuild(clock, startSample, endSample, out plan);
    }

    private static bool TryBuild(SampleClock clock, long startSample, long endSample, out WaveformReadPlan? plan)
    {
        long sampleCount = endSample - startSample + 1;
        if (sampleCount > int.MaxValue)
        {
            throw new InvalidOperationException("The visible rendering window contains too many samples.");
        }

        // The end time uses endSample + 1 so the span covers all of the last sample: indices 10 to
        // 19 give a count of 10 and a span ending at the time of index 20.
        var signalWindow = new SignalWindow
        {
            StartTimeSeconds = clock.ToTimeSeconds(startSample),
            EndTimeSeconds = clock.ToTimeSeconds(endSample + 1)
        };

        plan = new WaveformReadPlan(signalWindow, startSample, (int)sampleCount);
        return true;
    }
}
