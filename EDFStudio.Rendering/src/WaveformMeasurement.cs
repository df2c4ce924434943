using EDFStudio.Core.Measurements;

namespace EDFStudio.Rendering;

/// <summary>
/// A completed point measurement in waveform coordinates. Horizontal click
/// position maps to the tile's single shared time axis (on every row).
/// </summary>
public sealed class WaveformMeasurementPointEventArgs : EventArgs
{
    /// <summary>
    /// A null dimension becomes an empty string so consumers never see null.
    /// </summary>
    public WaveformMeasurementPointEventArgs(
        int channelIndex,
        double timeSeconds,
        double amplitude,
        string physicalDimension)
    {
        ChannelIndex = channelIndex;
        TimeSeconds = timeSeconds;
        Amplitude = amplitude;
        PhysicalDimension = physicalDimension ?? string.Empty;
    }

    public int ChannelIndex { get; }
    public double TimeSeconds { get; }
    public double Amplitude { get; }
    public string PhysicalDimension { get; }
}

/// <summary>
/// Event data carrying a single time in seconds for a region measurement.
/// </summary>
public sealed class WaveformMeasurementRegionEventArgs : EventArgs
{
    public WaveformMeasurementRegionEventArgs(double timeSeconds)
    {
        TimeSeconds = timeSeconds;
    }

    public double TimeSeconds { get; }
}

/// <summary>
/// A region handle drag request carrying the candidate time for the dragged
/// part and whether snapping is temporarily disabled.
/// </summary>
public sealed class WaveformRegionAdjustmentEventArgs : EventArgs
{
    public WaveformRegionAdjustmentEventArgs(
        RegionAdjustmentPart part,
        double candidateSeconds,
        bool temporarilyDisableSnapping)
    {
        Part = part;
        CandidateSeconds = candidateSeconds;
        TemporarilyDisableSnapping = temporarilyDisableSnapping;
    }

    public RegionAdjustmentPart Part { get; }
    public double CandidateSeconds { get; }
    public bool TemporarilyDisableSnapping { get; }
}

/// <summary>Pure conversion helpers shared by the gestures and tests.</summary>
public static class WaveformMeasurementMath
{
    /// <summary>
    /// Resolves a click to time and amplitude. On failure the outputs are NaN; amplitude is only
    /// assigned after the time resolves.
    /// </summary>
    public static bool TryResolvePoint(
        double coordinateX,
        double coordinateY,
        double windowStartSeconds,
        double windowEndSeconds,
        out double timeSeconds,
        out double amplitude)
    {
        amplitude = double.NaN;
        // A NaN amplitude cannot be a meaningful point measurement.
        if (double.IsNaN(coordinateY) || double.IsInfinity(coordinateY))
        {
            timeSeconds = double.NaN;
            return false;
        }
        if (!TryResolveTime(
                coordinateX,
                windowStartSeconds,
                windowEndSeconds,
                out timeSeconds))
        {
            return false;
        }
        amplitude = coordinateY;
        return true;
    }

    /// <summary>
    /// The fraction itself is discarded; the call only decides whether the coordinate and window
    /// are usable. Accepted times are clamped into the window.
    /// </summary>
    public static bool TryResolveTime(
        double coordinateX,
        double windowStartSeconds,
        double windowEndSeconds,
        out double timeSeconds)
    {
        timeSeconds = double.NaN;
        if (!WaveformPointerMath.TryNormalizeFraction(
                coordinateX,
                windowStartSeconds,
                windowEndSeconds,
                out _))
        {
            return false;
        }
        timeSeconds = Math.Clamp(coordinateX, windowStartSeconds, windowEndSeconds);
        return true;
    }
}
