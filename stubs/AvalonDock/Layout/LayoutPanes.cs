// Stand-in for Dirkster.AvalonDock's LayoutPanel, LayoutDocumentPane, LayoutAnchorablePane and
// LayoutAnchorablePaneGroup. Own code written from what
// EDFStudio.App/src/Workbench/AvalonDockWorkbenchHost.cs calls.
using System.Windows.Controls;

namespace AvalonDock.Layout;

/// <summary>
/// Lays its children (document panes, anchorable panes, pane groups, panels) side by side
/// (Horizontal) or one above the other (Vertical).
/// </summary>
public sealed class LayoutPanel : LayoutPositionableGroup<LayoutElement>
{
    private Orientation _orientation = Orientation.Horizontal;

    public Orientation Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;
            NotifyLayoutChanged();
        }
    }
}

/// <summary>Shows its contents (documents, or tool panes docked as documents) as tabs.</summary>
public sealed class LayoutDocumentPane : LayoutPositionableGroup<LayoutContent>
{
}

/// <summary>Holds tool panes; the selected one is shown, the others are reachable by tabs.</summary>
public sealed class LayoutAnchorablePane : LayoutPositionableGroup<LayoutAnchorable>
{
}

/// <summary>A stack of anchorable panes (or nested groups) along its orientation.</summary>
public sealed class LayoutAnchorablePaneGroup : LayoutPositionableGroup<LayoutElement>
{
    private Orientation _orientation = Orientation.Horizontal;

    public Orientation Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;
            NotifyLayoutChanged();
        }
    }
}
