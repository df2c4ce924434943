/*
 * Renders a two-row waveform snapshot through WaveformViewportImageExporter and decodes the
 * encoded bytes with SkiaSharp. The PNG is checked for its size and for both trace colours, and
 * the JPEG is checked only for its size. Decode first confirms the real container format, so a PNG
 * returned in place of a JPEG fails the test even when the dimensions match.
 */
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;
using SkiaSharp;
using Xunit;

namespace EDFStudio.Tests.Rendering;

public sealed class WaveformViewportImageExporterTests
{
    [Fact]
    public void TwoRowSnapshot_RendersPngAndJpegOfTheRequestedSize_WithTheTraces()
    {
        var channels = RenderingFixtures.Channels(2);
        var rows = RenderingFixtures.Rows(
            new ChannelPresentationState(channels), channels,
            RenderingFixtures.Sine(0, RenderingFixtures.Red, 50), RenderingFixtures.Sine(1, RenderingFixtures.Blue, 80));
        var snapshot = new WaveformViewportSnapshot(rows, 0, 1, RenderingFixtures.Theme);
        Assert.Equal(2, snapshot.RowCount);

        using var png = Decode(WaveformViewportImageExporter.RenderPng(snapshot, 640, 360), SKEncodedImageFormat.Png);
        Assert.Equal((640, 360), (png.Width, png.Height));
        // Both rows' traces are drawn in their series colours.
        Assert.True(Contains(png, RenderingFixtures.Red));
        Assert.True(Contains(png, RenderingFixtures.Blue));

        using var jpeg = Decode(WaveformViewportImageExporter.RenderJpeg(snapshot, 800, 600, quality: 80), SKEncodedImageFormat.Jpeg);
        Assert.Equal((800, 600), (jpeg.Width, jpeg.Height));
    }

    /// <summary>
    /// The codec reads the encoded header to confirm the format; the bitmap is then decoded
    /// separately from the same byte array.
    /// </summary>
    private static SKBitmap Decode(byte[] bytes, SKEncodedImageFormat expected)
    {
        using var codec = SKCodec.Create(new MemoryStream(bytes));
        Assert.Equal(expected, codec.EncodedFormat);
        return SKBitmap.Decode(bytes);
    }

    /// <summary>
    /// This is an exact RGB match with alpha ignored, so anti-aliased edge pixels do not count, but
    /// one fully coloured pixel is enough.
    /// </summary>
    private static bool Contains(SKBitmap bitmap, WaveformColor color) =>
        bitmap.Pixels.Any(pixel => pixel.Red == color.Red && pixel.Green == color.Green && pixel.Blue == color.Blue);
}
