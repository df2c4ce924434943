namespace EDFStudio.Rendering;

/// <summary>
/// Pure drag lifecycle: a press with acquired pointer capture begins a gesture; only an explicit
/// release ends it. A move without the left button still held is a signal to recover a stranded
/// gesture; recovery never begins a new gesture.
/// </summary>
public sealed class PanGestureState
{
    /// <summary>True between a capture-acquired press and its explicit End.</summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Begins a gesture only when capture is acquired and no gesture is active; false otherwise.
    /// </summary>
    public bool TryBegin(bool captureAcquired)
    {
        // Refusing a second begin keeps one press from starting overlapping gestures.
        if (IsActive || !captureAcquired)
        {
            return false;
        }

        IsActive = true;
        return true;
    }

    /// <summary>Ends an active gesture (explicit release); false when nothing was active.</summary>
    public bool End()
    {
        if (!IsActive)
        {
            return false;
        }

        IsActive = false;
        return true;
    }

    /// <summary>
    /// Stranded-gesture recovery: an active gesture with no left button held on a move.
    /// </summary>
    public static bool ShouldRecoverOnMove(bool isActive, bool leftButtonPressed) =>
        isActive && !leftButtonPressed;

    /// <summary>
    /// Capture may be released only when it is held by the plot or by an element of the surface.
    /// </summary>
    public static bool MayReleaseCapture(bool capturedByPlot, bool capturedBySurfaceDescendant) =>
        capturedByPlot || capturedBySurfaceDescendant;

    /// <summary>
    /// Cancel is allowed only when the element the surface captured no longer holds capture.
    /// </summary>
    public static bool ShouldCancelForLostCapture(bool intendedOwnerStillCaptured) =>
        !intendedOwnerStillCaptured;
}
