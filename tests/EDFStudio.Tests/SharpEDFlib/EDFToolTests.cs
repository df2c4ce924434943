/*
 * Checks EDFTool's linear scaling helpers against the range -500..500 physical over -2048..2047
 * digital, where vScale = 1000 / 4095. They also check that inverted or degenerate ranges throw.
 */
using SharpEDFlib;
using Xunit;

namespace EDFStudio.Tests.SharpEDFlib;

public sealed class EDFToolTests
{
    [Fact]
    public void ScalingHelpers_MapDigitalRangeOntoPhysicalRangeAndBack()
    {
        var vScale = EDFTool.CalculateVScale(-500, 500, -2048, 2047);
        var offset = EDFTool.CalculateDigitalOffset(500, 2047, vScale);

        // The offset is anchored at the physical and digital maxima, so both ends of the range map
        // back exactly, checked to 9 decimal places.
        Assert.Equal(1000.0 / 4095, vScale, 12);
        Assert.Equal(500, EDFTool.CalculatePhysicalValue(2047, vScale, offset), 9);
        Assert.Equal(-500, EDFTool.CalculatePhysicalValue(-2048, vScale, offset), 9);
        Assert.Equal(2047, EDFTool.CalculateDigitalValue(500, vScale, offset));
    }

    [Fact]
    public void ScalingHelpers_RejectInvertedRanges()
    {
        // The cases are a reversed physical range, a digital range with no span, and a zero scale
        // factor.
        Assert.Throws<ArgumentOutOfRangeException>(() => EDFTool.CalculateVScale(500, -500, -2048, 2047));
        Assert.Throws<ArgumentOutOfRangeException>(() => EDFTool.CalculateVScale(-500, 500, 10, 10));
        Assert.Throws<ArgumentException>(() => EDFTool.CalculatePhysicalValue(0, 0, 0));
    }
}
