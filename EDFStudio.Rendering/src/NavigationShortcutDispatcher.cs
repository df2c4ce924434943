using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// Applies an already-mapped shortcut to a document's navigation state.
/// </summary>
public sealed class NavigationShortcutDispatcher
{
    /// <summary>One zoom step — 1.2, the Zoom In/Zoom Out factor.</summary>
    public const double ZoomFactorPerStep = 1.2;

    /// <summary>One Left/Right press pans a quarter of the current window.</summary>
    public const double PanFractionPerStep = 0.25;

    private readonly NavigationZoomLimits _limits;

    public NavigationShortcutDispatcher(NavigationZoomLimits? limits = null)
    {
        // Without limits the default zoom limits apply.
        _limits = limits ?? NavigationZoomLimits.Default;
    }

    /// <summary>Maps <paramref name="shortcut"/> onto the navigation state and
    /// commands; true only when the navigation window changed.
    /// <paramref name="shortcut"/> must already have passed the text-edit
    /// guard (<see cref="NavigationShortcuts.ShouldSuppress"/>).</summary>
    public bool Execute(NavigationShortcut shortcut, RecordingDocumentState? state,
        RecordingNavigationCommandController commands)
    {
        ArgumentNullException.ThrowIfNull(commands);
        // A missing state, no viewable duration or no window means nothing can move, so the call
        // reports no change.
        if (state is null || !state.HasViewableDuration || state.Window is null)
            return false;
        // Change is measured by the navigation version, not by the shortcut, so a zoom already at
        // its limit or a pan at the recording edge reports false.
        var before = state.NavigationVersion;
        switch (shortcut)
        {
            case NavigationShortcut.ZoomIn:
                state.ZoomIn(ZoomFactorPerStep, _limits);
                break;
            case NavigationShortcut.ZoomOut:
                state.ZoomOut(ZoomFactorPerStep, _limits);
                break;
            case NavigationShortcut.PanLeft:
                state.PanByFraction(-PanFractionPerStep);
                break;
            case NavigationShortcut.PanRight:
                state.PanByFraction(PanFractionPerStep);
                break;
            case NavigationShortcut.PageBack:
                // A page moves by one whole window width, four times a Left/Right step.
                state.PanByFraction(-1);
                break;
            case NavigationShortcut.PageForward:
                state.PanByFraction(1);
                break;
            case NavigationShortcut.JumpStart:
                commands.GoToStart(state);
                break;
            case NavigationShortcut.JumpEnd:
                commands.GoToEnd(state);
                break;
            // FocusExactTime and None fall here: they do not change the window through this dispatcher.
            default:
                return false;
        }
        return state.NavigationVersion != before;
    }
}
