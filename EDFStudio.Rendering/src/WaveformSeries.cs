/*
 * Bundles one channel's sample coordinates with its label, unit, colour, optional amplitude range
 * and rendering provenance. The constructor checks that X and Y have equal length and copies both
 * arrays, so later writes by the caller do not change the series. Public readers get read-only
 * wrappers over those copies. Code in the same assembly can reach the underlying arrays directly
 * through XArray and YArray.
 */
using EDFStudio.Core.Scale;
using System.Collections.ObjectModel;

namespace EDFStudio.Rendering;

/// <summary>
/// A single channel's worth of waveform data ready for rendering.
/// </summary>
public sealed class WaveformSeries
{
    private readonly double[] _xs;
    private readonly double[] _ys;

    public WaveformSeries(
        int channelIndex,
        string channelLabel,
        string physicalDimension,
        double[] xs,
        double[] ys,
        WaveformColor color,
        AmplitudeRange? effectiveRange = null,
        WaveformRenderingProvenance? renderingProvenance = null)
    {
        // Validation runs before any state is set, so a failed check leaves no partly built
        // series.
        if (channelIndex < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(channelIndex), channelIndex, "Channel index cannot be negative.");
        }
        ArgumentNullException.ThrowIfNull(channelLabel);
        ArgumentNullException.ThrowIfNull(physicalDimension);
        ArgumentNullException.ThrowIfNull(xs);
        ArgumentNullException.ThrowIfNull(ys);
        if (xs.Length != ys.Length)
        {
            throw new ArgumentException(
                $"X and Y must have the same length (got {xs.Length} and {ys.Length}).", nameof(ys));
        }

        ChannelIndex = channelIndex;
        ChannelLabel = channelLabel;
        PhysicalDimension = physicalDimension;
        Color = color;
        // With no provenance supplied, one is built from the sample count; Math.Max keeps the
        // third argument at least 1, so an empty series passes (0, 0, 1).
        RenderingProvenance = renderingProvenance
            ?? WaveformRenderingProvenance.Create(xs.Length, xs.Length, Math.Max(1, xs.Length));
        // Cloned so that the caller's arrays and this series never share storage.
        _xs = (double[])xs.Clone();
        _ys = (double[])ys.Clone();
        Xs = new ReadOnlyCollection<double>(_xs);
        Ys = new ReadOnlyCollection<double>(_ys);
        EffectiveRange = effectiveRange;
    }

    public int ChannelIndex { get; }
    public string ChannelLabel { get; }
    public string PhysicalDimension { get; }
    /// <summary>
    /// A whitespace-only unit counts as no unit.
    /// </summary>
    public bool HasUnit => !string.IsNullOrWhiteSpace(PhysicalDimension);

    /// <summary>
    /// Example: label "C3" with unit "uV" gives "C3 (uV)"; with an empty unit it gives just "C3".
    /// </summary>
    public string DisplayLabel => HasUnit
        ? ChannelLabel + " (" + PhysicalDimension + ")"
        : ChannelLabel;

    public WaveformColor Color { get; }
    public WaveformRenderingProvenance RenderingProvenance { get; }
    /// <summary>Amplitude span resolved for this rendered series, when one was supplied.</summary>
    public AmplitudeRange? EffectiveRange { get; }
    public IReadOnlyList<double> Xs { get; }
    public IReadOnlyList<double> Ys { get; }
    public int Length => _xs.Length;
    public bool IsEmpty => _xs.Length == 0;

    /// <summary>
    /// These return the stored arrays themselves, not copies, so a write through them also changes
    /// what Xs, Ys and Length report.
    /// </summary>
    internal double[] XArray => _xs;
    internal double[] YArray => _ys;
}
