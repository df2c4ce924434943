using System.Windows;

namespace EDFStudio.App.Workbench;

/// <summary>
/// The work areas (screen minus task bar) of the connected monitors, in WPF device-independent
/// units, for placing restored floating windows.
/// </summary>
public static class MonitorLayout
{
    public static IReadOnlyList<Rect> WorkAreas()
    {
        var primaryWorkArea = SystemParameters.WorkArea;
        var screens = System.Windows.Forms.Screen.AllScreens;
        var primary = System.Windows.Forms.Screen.PrimaryScreen;
        if (screens.Length == 0 || primary is null || primaryWorkArea.Width <= 0 || primaryWorkArea.Height <= 0)
        {
            return [primaryWorkArea];
        }

        // Screens report device pixels; the primary screen's work area in both units gives the
        // system scale factor.
        var scaleX = primary.WorkingArea.Width / primaryWorkArea.Width;
        var scaleY = primary.WorkingArea.Height / primaryWorkArea.Height;
        return screens
            .Select(screen => new Rect(
                screen.WorkingArea.Left / scaleX,
                screen.WorkingArea.Top / scaleY,
                screen.WorkingArea.Width / scaleX,
                screen.WorkingArea.Height / scaleY))
            .ToArray();
    }
}
