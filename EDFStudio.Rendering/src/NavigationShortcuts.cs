using System.Windows.Input;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

public static class NavigationShortcuts
{
    public static NavigationShortcut Map(Key key, ModifierKeys modifiers)
    {
        // Alt-modified keys are never claimed.
        if (modifiers.HasFlag(ModifierKeys.Alt)) return NavigationShortcut.None;
        // Control with Shift still counts as Control for zoom and go-to, while arrows and paging
        // need no modifiers at all.
        var control = modifiers.HasFlag(ModifierKeys.Control);
        return key switch
        {
            Key.OemPlus or Key.Add => control ? NavigationShortcut.ZoomIn : NavigationShortcut.None,
            Key.OemMinus or Key.Subtract =>
                control ? NavigationShortcut.ZoomOut : NavigationShortcut.None,
            Key.G => control ? NavigationShortcut.FocusExactTime : NavigationShortcut.None,
            Key.Left when modifiers == ModifierKeys.None => NavigationShortcut.PanLeft,
            Key.Right when modifiers == ModifierKeys.None => NavigationShortcut.PanRight,
            Key.PageUp when modifiers == ModifierKeys.None => NavigationShortcut.PageBack,
            Key.PageDown when modifiers == ModifierKeys.None => NavigationShortcut.PageForward,
            Key.Home when modifiers == ModifierKeys.None => NavigationShortcut.JumpStart,
            Key.End when modifiers == ModifierKeys.None => NavigationShortcut.JumpEnd,
            _ => NavigationShortcut.None,
        };
    }

    /// <summary>True for every shortcut that changes the navigation
    /// window — the set the text-edit guard suppresses.</summary>
    public static bool IsNavigation(NavigationShortcut shortcut)
        => shortcut is >= NavigationShortcut.ZoomIn and <= NavigationShortcut.JumpEnd;

    /// <summary>A text-editing control with keyboard focus consumes
    /// key events itself; navigation must not act on the same keystroke.</summary>
    public static bool ShouldSuppress(NavigationShortcut shortcut, bool focusConsumesKeys)
        => focusConsumesKeys && IsNavigation(shortcut);
}
