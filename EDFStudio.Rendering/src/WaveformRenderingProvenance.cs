using System;

namespace EDFStudio.Rendering;

/// <summary>
/// Explains the scientific boundary of one ready waveform packet.
/// </summary>
public readonly record struct WaveformRenderingProvenance
{
    /// <summary>
    /// Creates a provenance record for the visible point set.
    /// </summary>
    public WaveformRenderingProvenance(
        WaveformRenderingMethod Method,
        int SourceSampleCount,
        int DisplayPointCount,
        int PointBudget)
    {
        // This constructor does no range checks. Create is the path that validates the counts and
        // picks Method from them.
        this.Method = Method;
        this.SourceSampleCount = SourceSampleCount;
        this.DisplayPointCount = DisplayPointCount;
        this.PointBudget = PointBudget;
    }

    /// <summary>
    /// Creates provenance using the same rule as the visible-point reducer: min/max only when the
    /// supplied visible count is lower than the source count.
    /// </summary>
    public static WaveformRenderingProvenance Create(int sourceSampleCount, int displayPointCount, int pointBudget)
    {
        // Zero source and display counts are accepted, so an empty window still yields a record.
        // Only the budget must be positive.
        if (sourceSampleCount < 0)
            throw new ArgumentOutOfRangeException(nameof(sourceSampleCount));
        if (displayPointCount < 0)
            throw new ArgumentOutOfRangeException(nameof(displayPointCount));
        if (pointBudget <= 0)
            throw new ArgumentOutOfRangeException(nameof(pointBudget));

        // The budget plays no part in this choice. A strictly lower display count means envelope:
        // 10,000 source and 2,000 display give MinMaxEnvelope. Equal counts, including 0 and 0,
        // stay RawSamples.
        var downsampled = displayPointCount < sourceSampleCount;
        return new WaveformRenderingProvenance(
            downsampled ? WaveformRenderingMethod.MinMaxEnvelope : WaveformRenderingMethod.RawSamples,
            sourceSampleCount,
            displayPointCount,
            pointBudget);
    }

    /// <summary>Whether this packet uses raw source samples or the fixed display envelope.</summary>
    public WaveformRenderingMethod Method { get; init; }

    /// <summary>Number of source samples in the ready window.</summary>
    public int SourceSampleCount { get; init; }

    /// <summary>Number of X/Y points stored for display after any envelope expansion.</summary>
    public int DisplayPointCount { get; init; }

    /// <summary>Configured point budget.</summary>
    public int PointBudget { get; init; }

    /// <summary>Whether a row shell may show the compact downsampled-view ribbon.</summary>
    public bool IsDownsampled =>
        Method == WaveformRenderingMethod.MinMaxEnvelope;
}
