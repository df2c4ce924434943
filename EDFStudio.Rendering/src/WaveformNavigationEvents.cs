using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// A wheel notch at a pointer the workspace maps to one row and one time
/// fraction of the current active window.
/// </summary>
public sealed class WaveformWheelZoomEventArgs : EventArgs
{
    /// <summary>
    /// The amplitude, row and Control state are passed through for the workspace to interpret.
    /// </summary>
    public WaveformWheelZoomEventArgs(
        double pointerFraction,
        double pointerAmplitude,
        int notches,
        PresentationItemId rowId,
        bool controlPressed)
    {
        PointerFraction = pointerFraction;
        PointerAmplitude = pointerAmplitude;
        Notches = notches;
        RowId = rowId;
        ControlPressed = controlPressed;
    }

    public double PointerFraction { get; }
    public double PointerAmplitude { get; }
    public int Notches { get; }
    public PresentationItemId RowId { get; }
    public bool ControlPressed { get; }
}

/// <summary>
/// One left-mouse drag step at the given pointer fraction of the visible window.
/// </summary>
public sealed class WaveformPanEventArgs : EventArgs
{
    /// <summary>
    /// The fraction is taken across the visible window, as UpdateDrag expects.
    /// </summary>
    public WaveformPanEventArgs(double pointerFraction)
    {
        PointerFraction = pointerFraction;
    }

    public double PointerFraction { get; }
}
