/*
 * Keeps the view on the same row when the row stack is rebuilt. Capture records which row sits at
 * the clamped scroll offset and how far into it. Restore finds that row id in the new list and
 * rebuilds the offset from it, or clamps the fallback when the row is gone.
 */
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

public static class WaveformPresentationScrollAnchoring
{
    public static WaveformPresentationScrollAnchor? Capture(
        IReadOnlyList<PresentationItemId> rowIds,
        WaveformStackGeometry geometry,
        double verticalOffset)
    {
        Validate(rowIds, geometry);
        // Validation runs first, so an empty id list only reaches here when the geometry also has
        // no rows.
        if (rowIds.Count == 0)
        {
            return null;
        }

        double offset = geometry.ClampOffset(verticalOffset);
        int rowIndex = geometry.RowAtOffset(offset);
        // With TopOfRow 200 and RowHeight 100, offset 250 yields fraction 0.5.
        double fraction = Math.Clamp((offset - geometry.TopOfRow(rowIndex)) / geometry.RowHeight, 0.0, 1.0);
        return new WaveformPresentationScrollAnchor(rowIds[rowIndex], fraction);
    }

    public static double Restore(
        WaveformPresentationScrollAnchor? anchor,
        IReadOnlyList<PresentationItemId> rowIds,
        WaveformStackGeometry geometry,
        double fallbackOffset)
    {
        Validate(rowIds, geometry);
        if (anchor.HasValue)
        {
            WaveformPresentationScrollAnchor value = anchor.Value;
            // This is a linear search, so with duplicate ids the first match wins.
            for (int rowIndex = 0; rowIndex < rowIds.Count; rowIndex++)
            {
                if (rowIds[rowIndex] == value.RowId)
                {
                    return geometry.ClampOffset(
                        geometry.TopOfRow(rowIndex) + Math.Clamp(value.WithinRowFraction, 0.0, 1.0) * geometry.RowHeight);
                }
            }
        }

        return geometry.ClampOffset(fallbackOffset);
    }

    private static void Validate(IReadOnlyList<PresentationItemId> rowIds, WaveformStackGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(rowIds);
        ArgumentNullException.ThrowIfNull(geometry);
        if (rowIds.Count != geometry.RowCount)
        {
            throw new ArgumentException("Presentation row count must match stack row count.", nameof(rowIds));
        }
    }
}
