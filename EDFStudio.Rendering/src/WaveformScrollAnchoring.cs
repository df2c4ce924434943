/*
 * Records a scroll position as the channel in the topmost visible row plus how far into that row
 * the offset lies, then turns such an anchor back into an offset after the channel order or
 * geometry has changed. Capture clamps the offset, finds the row through the geometry and stores a
 * fraction in [0, 1]. Restore looks up the anchored channel's current row and rebuilds the offset
 * from it. It falls back to the clamped fallback offset when there is no anchor or the channel is
 * no longer listed. Both methods require one channel per geometry row.
 */
namespace EDFStudio.Rendering;

/// <summary>
/// Pure capture and restoration of channel+fraction anchors. The geometry
/// type owns clamping and the row geometry.
/// </summary>
public static class WaveformScrollAnchoring
{
    public static WaveformScrollAnchor? Capture(
        IReadOnlyList<int> orderedChannelIndices,
        WaveformStackGeometry geometry,
        double verticalOffset)
    {
        ArgumentNullException.ThrowIfNull(orderedChannelIndices);
        ArgumentNullException.ThrowIfNull(geometry);
        // An empty stack has no row to anchor to, so null is returned and a later Restore uses its
        // fallback.
        if (orderedChannelIndices.Count == 0 || geometry.RowCount == 0)
        {
            return null;
        }
        if (orderedChannelIndices.Count != geometry.RowCount)
        {
            throw new ArgumentException(
                "Channel count must match the stack row count.", nameof(orderedChannelIndices));
        }

        double offset = geometry.ClampOffset(verticalOffset);
        int row = geometry.RowAtOffset(offset);
        // Example: row height 200 and offset 450 give row 2, top 400, fraction (450 - 400) / 200 =
        // 0.25.
        double fraction = (offset - geometry.TopOfRow(row)) / geometry.RowHeight;
        return new WaveformScrollAnchor(orderedChannelIndices[row], Math.Clamp(fraction, 0.0, 1.0));
    }

    public static double Restore(
        WaveformScrollAnchor? anchor,
        IReadOnlyList<int> orderedChannelIndices,
        WaveformStackGeometry geometry,
        double fallbackOffset)
    {
        ArgumentNullException.ThrowIfNull(orderedChannelIndices);
        ArgumentNullException.ThrowIfNull(geometry);
        if (orderedChannelIndices.Count != geometry.RowCount)
        {
            throw new ArgumentException(
                "Channel count must match the stack row count.", nameof(orderedChannelIndices));
        }

        // A null anchor, or a channel that is not found, falls through to the fallback offset.
        if (anchor is { } value)
        {
            for (int row = 0; row < orderedChannelIndices.Count; row++)
            {
                // If a channel index appears twice, the first matching row wins.
                if (orderedChannelIndices[row] == value.ChannelIndex)
                {
                    // A NaN or infinite fraction restores to the top of the row.
                    double fraction = double.IsFinite(value.WithinRowFraction)
                        ? Math.Clamp(value.WithinRowFraction, 0.0, 1.0)
                        : 0.0;
                    // Clamped again because rows near the bottom cannot be scrolled to the top of
                    // the viewport, so the result stops at MaximumVerticalOffset.
                    return geometry.ClampOffset(geometry.TopOfRow(row)
                        + fraction * geometry.RowHeight);
                }
            }
        }
        return geometry.ClampOffset(fallbackOffset);
    }
}
