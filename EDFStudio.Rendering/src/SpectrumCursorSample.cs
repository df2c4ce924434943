/*
 * A spectrum bin read at the cursor, where a negative BinIndex means no bin.
 */
namespace EDFStudio.Rendering;

public readonly record struct SpectrumCursorSample(int BinIndex, double FrequencyHz, double Value)
{
    public bool HasBin => BinIndex >= 0;
}
