using System.Windows;

namespace EDFStudio.App.Workbench;

/// <summary>
/// Keeps a window rectangle reachable: it is moved (and shrunk if need be) into the work area it
/// overlaps most, or into the nearest one when it overlaps none.
/// </summary>
public static class MonitorGeometry
{
    public static Rect Clamp(Rect window, IReadOnlyList<Rect> workAreas)
    {
        ArgumentNullException.ThrowIfNull(workAreas);
        if (workAreas.Count == 0 || window.IsEmpty)
        {
            return window;
        }

        var area = workAreas
            .OrderByDescending(candidate => OverlapArea(window, candidate))
            .ThenBy(candidate => CenterDistance(window, candidate))
            .First();

        var width = Math.Min(Math.Max(window.Width, 0), area.Width);
        var height = Math.Min(Math.Max(window.Height, 0), area.Height);
        var left = Math.Clamp(window.X, area.Left, area.Right - width);
        var top = Math.Clamp(window.Y, area.Top, area.Bottom - height);
        return new Rect(left, top, width, height);
    }

    private static double OverlapArea(Rect a, Rect b)
    {
        var overlap = Rect.Intersect(a, b);
        return overlap.IsEmpty ? 0 : overlap.Width * overlap.Height;
    }

    private static double CenterDistance(Rect a, Rect b)
    {
        var dx = (a.X + a.Width / 2) - (b.X + b.Width / 2);
        var dy = (a.Y + a.Height / 2) - (b.Y + b.Height / 2);
        return (dx * dx) + (dy * dy);
    }
}
