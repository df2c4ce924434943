/*
 * Lays out a vertical stack of equal-height rows inside a viewport. Rows stretch to fill the
 * viewport until the minimum row height makes the content taller, at which point the stack becomes
 * scrollable. Instances are immutable and are built only through Create, which validates the
 * inputs. Every offset-taking method passes its offset through ClampOffset before mapping it to
 * rows, so out-of-range or non-finite offsets are handled the same way everywhere.
 */
namespace EDFStudio.Rendering;

/// <summary>
/// The one geometry shared by ordered-channel row allocation, visible range
/// selection, scroll indicators, and row anchoring.
/// </summary>
public sealed class WaveformStackGeometry
{
    /// <summary>
    /// This is the default minimum used when Create is not given one.
    /// </summary>
    public const double NormalMinimumRowHeight = 140.0;

    private WaveformStackGeometry(
        int rowCount,
        double viewportHeight,
        double minimumRowHeight)
    {
        RowCount = rowCount;
        ViewportHeight = viewportHeight;
        MinimumRowHeight = minimumRowHeight;
        // With zero rows, RowHeight is 0 and the content exactly fills the viewport, so nothing
        // scrolls, RowAtOffset returns -1 and IntersectingRows returns None.
        if (rowCount == 0)
        {
            RowHeight = 0.0;
            ContentHeight = viewportHeight;
        }
        else
        {
            // Example: 10 rows in a 1000 viewport with minimum 140 give content 1400, row height
            // 140 and a maximum offset of 400. With 5 rows the content is 1000, each row is 200
            // high, and the stack does not scroll.
            ContentHeight = Math.Max(viewportHeight, rowCount * minimumRowHeight);
            RowHeight = ContentHeight / rowCount;
        }
        MaximumVerticalOffset = Math.Max(0.0, ContentHeight - viewportHeight);
    }

    public int RowCount { get; }
    public double ViewportHeight { get; }
    public double MinimumRowHeight { get; }
    public double RowHeight { get; }
    public double ContentHeight { get; }
    public double MaximumVerticalOffset { get; }
    public bool IsScrollable => MaximumVerticalOffset > 0.0;

    public static WaveformStackGeometry Create(
        int rowCount,
        double viewportHeight,
        double minimumRowHeight = NormalMinimumRowHeight)
    {
        if (rowCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rowCount), rowCount, "Row count cannot be negative.");
        }
        if (!double.IsFinite(viewportHeight) || viewportHeight < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(viewportHeight), viewportHeight,
                "Viewport height must be finite and non-negative.");
        }
        // A positive minimum keeps RowHeight above zero whenever rows exist, which the divisions
        // in RowAtOffset and IntersectingRows rely on.
        if (!double.IsFinite(minimumRowHeight) || minimumRowHeight <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumRowHeight), minimumRowHeight,
                "Minimum row height must be finite and positive.");
        }
        return new WaveformStackGeometry(rowCount, viewportHeight, minimumRowHeight);
    }

    public double TopOfRow(int rowIndex)
    {
        ValidateRow(rowIndex);
        return rowIndex * RowHeight;
    }

    /// <summary>Topmost visible row for an offset; bottom boundaries belong to the next row.</summary>
    public int RowAtOffset(double verticalOffset)
    {
        // -1 signals that there is no row; passing it to TopOfRow would throw.
        if (RowCount == 0)
        {
            return -1;
        }
        double offset = ClampOffset(verticalOffset);
        // Example: with row height 140, offset 280 maps to row 2. Math.Min covers an offset equal
        // to the content height, which happens when the viewport height is 0.
        return Math.Min(RowCount - 1, (int)Math.Floor(offset / RowHeight));
    }

    /// <summary>Minimum scroll needed to reveal the complete row.</summary>
    public double OffsetToReveal(int rowIndex, double currentOffset)
    {
        ValidateRow(rowIndex);
        double offset = ClampOffset(currentOffset);
        double top = TopOfRow(rowIndex);
        double bottom = top + RowHeight;
        // A row above the viewport is aligned to the viewport top. A row below it is aligned to
        // the viewport bottom. A row that is already fully visible leaves the offset unchanged.
        if (top < offset)
        {
            return ClampOffset(top);
        }
        if (bottom > offset + ViewportHeight)
        {
            return ClampOffset(bottom - ViewportHeight);
        }
        return offset;
    }

    /// <summary>
    /// Maps non-finite offsets to zero and clamps the rest into the scrollable range.
    /// </summary>
    public double ClampOffset(double offset)
    {
        // NaN and infinities map to 0 rather than to either end of the range.
        if (!double.IsFinite(offset))
        {
            return 0.0;
        }
        return Math.Clamp(offset, 0.0, MaximumVerticalOffset);
    }

    public WaveformRowViewportIntersection IntersectingRows(double verticalOffset)
    {
        if (RowCount == 0 || RowHeight <= 0.0 || ViewportHeight <= 0.0)
        {
            return WaveformRowViewportIntersection.None;
        }

        double offset = ClampOffset(verticalOffset);
        double bottom = offset + ViewportHeight;
        // Example: row height 140, viewport 300 and offset 100 give bottom 400, first 0, and last
        // ceil(2.857) - 1 = 2, so 3 rows. If the bottom lands exactly on a boundary such as 420,
        // the row starting there is excluded.
        int first = (int)Math.Floor(offset / RowHeight);
        int last = (int)Math.Ceiling(bottom / RowHeight) - 1;
        // Clamping keeps both ends inside the real rows at the extreme offsets.
        first = Math.Clamp(first, 0, RowCount - 1);
        last = Math.Clamp(last, 0, RowCount - 1);
        if (last < first)
        {
            return WaveformRowViewportIntersection.None;
        }
        return new WaveformRowViewportIntersection(first, last - first + 1);
    }

    public int IntersectingRowCount(double verticalOffset) =>
        IntersectingRows(verticalOffset).Count;

    private void ValidateRow(int rowIndex)
    {
        // Valid indices are 0 up to RowCount - 1, so every index throws when there are no rows.
        if (rowIndex < 0 || rowIndex >= RowCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rowIndex), rowIndex, $"Row index must be in [0, {RowCount}).");
        }
    }
}
