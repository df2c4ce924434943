/*
 * Draws a fixed seven-value sample trace as a small preview of how a channel looks with the chosen
 * display type, brush, line width and point size. All four dependency properties are registered
 * with AffectsRender, so changing any of them reruns OnRender. OnRender maps the sample values
 * into a padded plot area and sanitizes the width and size. It then clips to the control bounds
 * and hands the points to one of the static draw helpers, popping the clip afterwards.
 */
using EDFStudio.Core.Workspace;
using System.Windows;
using System.Windows.Media;

namespace EDFStudio.App.Controls;

public sealed class ChannelVisualizationPreviewControl : FrameworkElement
{
    public static readonly DependencyProperty DisplayTypeProperty = DependencyProperty.Register(
        nameof(DisplayType),
        typeof(ChannelDisplayType),
        typeof(ChannelVisualizationPreviewControl),
        new FrameworkPropertyMetadata(ChannelDisplayType.Line, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TraceBrushProperty = DependencyProperty.Register(
        nameof(TraceBrush),
        typeof(Brush),
        typeof(ChannelVisualizationPreviewControl),
        new FrameworkPropertyMetadata(Brushes.RoyalBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LineWidthProperty = DependencyProperty.Register(
        nameof(LineWidth),
        typeof(double),
        typeof(ChannelVisualizationPreviewControl),
        new FrameworkPropertyMetadata(2d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PointSizeProperty = DependencyProperty.Register(
        nameof(PointSize),
        typeof(double),
        typeof(ChannelVisualizationPreviewControl),
        new FrameworkPropertyMetadata(5d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Each value is a fraction of the plot height measured up from the bottom edge, so 0.0 sits at
    /// the bottom and 1.0 at the top.
    /// </summary>
    private static readonly double[] SampleValues = [0.50, 0.27, 0.68, 0.37, 0.76, 0.43, 0.59];

    public ChannelDisplayType DisplayType { get => (ChannelDisplayType)GetValue(DisplayTypeProperty); set => SetValue(DisplayTypeProperty, value); }
    public Brush TraceBrush { get => (Brush)GetValue(TraceBrushProperty); set => SetValue(TraceBrushProperty, value); }
    public double LineWidth { get => (double)GetValue(LineWidthProperty); set => SetValue(LineWidthProperty, value); }
    public double PointSize { get => (double)GetValue(PointSizeProperty); set => SetValue(PointSizeProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Below 20 pixels in either direction nothing is drawn, because the 12 and 10 pixel
        // padding would leave almost no plot area.
        if (ActualWidth < 20 || ActualHeight < 20) return;
        var left = 12.0;
        // Math.Max keeps the plot at least one pixel wide (and tall below), so the mapped span is
        // never zero or negative.
        var right = Math.Max(left + 1, ActualWidth - 12);
        var top = 10.0;
        var bottom = Math.Max(top + 1, ActualHeight - 10);
        // The stem and fill baseline sits 20% of the plot height above the bottom. For example, an
        // ActualHeight of 100 gives top 10, bottom 90 and baseline 90 - 16 = 74.
        var baseline = bottom - ((bottom - top) * 0.20);
        var points = SampleValues.Select((value, index) =>
        {
            // Points are spaced evenly, with index 0 at left and index 6 at right. For example, at
            // 124 by 100 pixels, left is 12 and right is 112, so the step is 100 / 6 ≈ 16.67.
            // Value 0.50 maps to y = 90 - 80 * 0.5 = 50.
            var x = left + (((right - left) * index) / (SampleValues.Length - 1));
            var y = bottom - ((bottom - top) * value);
            return new Point(x, y);
        }).ToArray();
        // Falls back to the default colour when the property resolves to null.
        var brush = TraceBrush ?? Brushes.RoyalBlue;
        // NaN and infinities fall back to the registered defaults. Finite values are clamped,
        // widths to 0.5–8 and point sizes to 1–24.
        var safeLineWidth = double.IsFinite(LineWidth) ? Math.Clamp(LineWidth, 0.5, 8) : 2;
        var safePointSize = double.IsFinite(PointSize) ? Math.Clamp(PointSize, 1, 24) : 5;
        var pen = new Pen(brush, safeLineWidth);
        pen.Freeze();
        // The clip keeps thick strokes and large markers inside the control. It must stay paired
        // with the Pop after the switch.
        drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        switch (DisplayType)
        {
            case ChannelDisplayType.Step:
                DrawStep(drawingContext, points, pen);
                break;
            case ChannelDisplayType.CirclePoints:
                DrawMarkers(drawingContext, points, brush, safePointSize, cross: false);
                break;
            case ChannelDisplayType.CrossPoints:
                DrawMarkers(drawingContext, points, brush, safePointSize, cross: true);
                break;
            case ChannelDisplayType.LineWithCirclePoints:
                DrawLine(drawingContext, points, pen);
                DrawMarkers(drawingContext, points, brush, safePointSize, cross: false);
                break;
            case ChannelDisplayType.LineWithCrossPoints:
                DrawLine(drawingContext, points, pen);
                DrawMarkers(drawingContext, points, brush, safePointSize, cross: true);
                break;
            case ChannelDisplayType.ImpulseStem:
                foreach (var point in points) drawingContext.DrawLine(pen, new Point(point.X, baseline), point);
                break;
            case ChannelDisplayType.FilledArea:
                DrawFill(drawingContext, points, baseline, brush, pen);
                break;
            // Line and any value not listed above draw a plain polyline.
            default:
                DrawLine(drawingContext, points, pen);
                break;
        }
        drawingContext.Pop();
    }

    private static void DrawLine(DrawingContext context, IReadOnlyList<Point> points, Pen pen)
    {
        // Connects each point to the next. A list with fewer than two points draws nothing.
        for (var index = 1; index < points.Count; index++) context.DrawLine(pen, points[index - 1], points[index]);
    }

    private static void DrawStep(DrawingContext context, IReadOnlyList<Point> points, Pen pen)
    {
        for (var index = 1; index < points.Count; index++)
        {
            // Holds the previous value horizontally up to the next x, then jumps vertically, so
            // each segment is an L shape.
            var corner = new Point(points[index].X, points[index - 1].Y);
            context.DrawLine(pen, points[index - 1], corner);
            context.DrawLine(pen, corner, points[index]);
        }
    }

    private static void DrawMarkers(DrawingContext context, IEnumerable<Point> points, Brush brush, double size, bool cross)
    {
        var radius = size / 2;
        // Cross stroke thickness is half the size, kept within 1–2. For example, size 5 gives
        // radius 2.5 and thickness 2, while size 1 gives radius 0.5 and thickness 1.
        var pen = new Pen(brush, Math.Max(1, Math.Min(2, radius)));
        pen.Freeze();
        foreach (var point in points)
        {
            if (cross)
            {
                context.DrawLine(pen, new Point(point.X - radius, point.Y - radius), new Point(point.X + radius, point.Y + radius));
                context.DrawLine(pen, new Point(point.X - radius, point.Y + radius), new Point(point.X + radius, point.Y - radius));
            }
            else
            {
                // Circles are filled with no outline pen, with a diameter equal to the point size.
                context.DrawEllipse(brush, null, point, radius, radius);
            }
        }
    }

    private static void DrawFill(DrawingContext context, IReadOnlyList<Point> points, double baseline, Brush brush, Pen outline)
    {
        var geometry = new StreamGeometry();
        using (var stream = geometry.Open())
        {
            // The figure runs from the baseline under the first point, up along the trace, and
            // down to the baseline under the last point. It then closes back to the start.
            // points[0] and points[^1] require at least one point.
            stream.BeginFigure(new Point(points[0].X, baseline), isFilled: true, isClosed: true);
            stream.LineTo(points[0], isStroked: true, isSmoothJoin: false);
            foreach (var point in points.Skip(1)) stream.LineTo(point, isStroked: true, isSmoothJoin: false);
            stream.LineTo(new Point(points[^1].X, baseline), isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();
        // The brush is cloned so that the lowered opacity does not touch the shared TraceBrush,
        // which may be frozen, as Brushes.RoyalBlue is.
        var fill = brush.Clone();
        fill.Opacity = 0.22;
        fill.Freeze();
        // The geometry is drawn without a pen, so its stroked flags show nothing. The visible edge
        // comes only from the DrawLine call, which leaves the baseline unstroked.
        context.DrawGeometry(fill, null, geometry);
        DrawLine(context, points, outline);
    }
}
