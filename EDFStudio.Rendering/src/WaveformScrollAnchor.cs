/*
 * Scroll position given as a channel index plus a fraction within that row.
 */
namespace EDFStudio.Rendering;

public readonly record struct WaveformScrollAnchor(int ChannelIndex, double WithinRowFraction);
