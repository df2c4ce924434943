// Stand-in for Dirkster.AvalonDock's LayoutRoot and the Descendents() extension. Own code written
// from what EDFStudio.App/src/Workbench/AvalonDockWorkbenchHost.cs calls (RootPanel,
// Descendents()); the hidden and floating lists and the active content serve the other layout
// types and the docking manager.
namespace AvalonDock.Layout;

/// <summary>
/// Top of a layout: the docked tree under <see cref="RootPanel"/>, plus the hidden tool panes
/// and the floating contents.
/// </summary>
public sealed class LayoutRoot : LayoutElement
{
    private LayoutPanel? _rootPanel;
    private LayoutContent? _activeContent;

    public LayoutRoot()
    {
        Hidden = new LayoutElementCollection<LayoutAnchorable>(this);
        Floating = new LayoutElementCollection<LayoutContent>(this);
    }

    public LayoutPanel? RootPanel
    {
        get => _rootPanel;
        set
        {
            if (ReferenceEquals(_rootPanel, value))
            {
                return;
            }
            if (_rootPanel is not null)
            {
                _rootPanel.Parent = null;
            }
            if (value?.Parent is { } previous)
            {
                previous.RemoveChild(value);
            }
            _rootPanel = value;
            if (value is not null)
            {
                value.Parent = this;
            }
            RaiseUpdated();
        }
    }

    /// <summary>Tool panes that are hidden; each remembers where it was docked.</summary>
    internal LayoutElementCollection<LayoutAnchorable> Hidden { get; }

    /// <summary>Contents shown in their own window.</summary>
    internal LayoutElementCollection<LayoutContent> Floating { get; }

    /// <summary>The active content, while it is still in this layout and not hidden.</summary>
    internal LayoutContent? ActiveContent
        => _activeContent is { } content
           && ReferenceEquals(content.Root, this)
           && !(content is LayoutAnchorable { IsHidden: true })
            ? content
            : null;

    internal DockingManager? Manager { get; set; }

    /// <summary>The shown tree changed (structure, titles, contents, sizes).</summary>
    internal event EventHandler? Updated;

    /// <summary>A pane's selected content changed.</summary>
    internal event EventHandler<LayoutElement>? SelectionChanged;

    internal event EventHandler? ActiveContentChanged;

    internal override IEnumerable<LayoutElement> ChildElements
    {
        get
        {
            var children = new List<LayoutElement>();
            if (_rootPanel is not null)
            {
                children.Add(_rootPanel);
            }
            children.AddRange(Hidden);
            children.AddRange(Floating);
            return children;
        }
    }

    internal override void RemoveChild(LayoutElement child)
    {
        if (ReferenceEquals(child, _rootPanel))
        {
            RootPanel = null;
        }
        else if (child is LayoutAnchorable anchorable && Hidden.Contains(anchorable))
        {
            Hidden.Remove(anchorable);
        }
        else if (child is LayoutContent content)
        {
            Floating.Remove(content);
        }
    }

    internal void SetActiveContent(LayoutContent? content, bool notify = true)
    {
        var previous = ActiveContent;
        _activeContent = content;
        if (notify && !ReferenceEquals(previous, ActiveContent))
        {
            ActiveContentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void RaiseUpdated() => Updated?.Invoke(this, EventArgs.Empty);

    internal void RaiseSelectionChanged(LayoutElement pane) => SelectionChanged?.Invoke(this, pane);
}

public static class LayoutElementExtensions
{
    /// <summary>Every element below <paramref name="element"/>, depth first, in tree order.</summary>
    public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
    {
        if (element is not LayoutElement layoutElement)
        {
            yield break;
        }
        // Each level is copied first, so callers may change the tree while they walk it.
        foreach (var child in layoutElement.ChildElements.ToList())
        {
            yield return child;
            foreach (var descendent in child.Descendents())
            {
                yield return descendent;
            }
        }
    }
}
