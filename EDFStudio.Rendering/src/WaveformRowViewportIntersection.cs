/*
 * Contiguous run of rows inside the viewport. None has Count zero and LastRow −1.
 */
namespace EDFStudio.Rendering;

public readonly record struct WaveformRowViewportIntersection(int FirstRow, int Count)
{
    public static WaveformRowViewportIntersection None => new(-1, 0);
    public int LastRow => Count > 0 ? FirstRow + Count - 1 : -1;
}
