/*
 * Holds the session's wheel-zoom mode and decides when the wheel zooms amplitude: only in On mode
 * with Control released. Select raises Changed only on a real change and returns whether one
 * happened.
 */
namespace EDFStudio.App.ViewModels;

/// <summary>Session-only plot-local zoom routing. It never writes <c>.sscale</c> data.</summary>
public sealed class AmplitudeWheelZoomSession
{
    public AmplitudeWheelZoomSession(AmplitudeWheelZoomMode mode = AmplitudeWheelZoomMode.Off)
    {
        // Undefined values, such as integers cast to the enum, are rejected here and in Select.
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        Mode = mode;
    }

    public AmplitudeWheelZoomMode Mode { get; private set; }

    public event EventHandler? Changed;

    public bool Select(AmplitudeWheelZoomMode mode)
    {
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
        if (Mode == mode) return false;
        Mode = mode;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}

public static class AmplitudeWheelZoomRouting
{
    public static bool UsesAmplitude(AmplitudeWheelZoomMode mode, bool controlPressed) =>
        mode == AmplitudeWheelZoomMode.On && !controlPressed;
}
