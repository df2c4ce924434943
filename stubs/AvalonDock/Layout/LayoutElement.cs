// Stand-in for Dirkster.AvalonDock's layout model base: ILayoutElement, LayoutElement, the child
// collection and the positionable group base class. Own code written from what
// EDFStudio.App/src/Workbench/AvalonDockWorkbenchHost.cs calls (Parent, Root, Children.Add /
// Insert / IndexOf / Remove / Count / indexer, DockWidth, DockHeight).
using System.Collections.ObjectModel;
using System.Windows;

namespace AvalonDock.Layout;

/// <summary>An element of the layout tree.</summary>
public interface ILayoutElement
{
    LayoutElement? Parent { get; }

    /// <summary>The layout root at the top of the parent chain, or null when the element is not in a root.</summary>
    LayoutRoot? Root { get; }
}

/// <summary>Base of every layout tree element.</summary>
public abstract class LayoutElement : ILayoutElement
{
    public LayoutElement? Parent { get; internal set; }

    public LayoutRoot? Root
    {
        get
        {
            var element = this;
            while (element.Parent is not null)
            {
                element = element.Parent;
            }
            return element as LayoutRoot;
        }
    }

    /// <summary>Direct children, in tree order.</summary>
    internal virtual IEnumerable<LayoutElement> ChildElements => [];

    /// <summary>Takes <paramref name="child"/> out of this element.</summary>
    internal virtual void RemoveChild(LayoutElement child)
    {
    }

    /// <summary>Tells the root (and so the docking manager) that the shown tree changed.</summary>
    internal void NotifyLayoutChanged() => Root?.RaiseUpdated();

    internal bool IsWithin(LayoutElement ancestor)
    {
        for (var element = this; element is not null; element = element.Parent)
        {
            if (ReferenceEquals(element, ancestor))
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// Children of a layout group. Adding an element takes it out of its previous parent first, so
/// an element always has one parent.
/// </summary>
public sealed class LayoutElementCollection<T> : Collection<T> where T : LayoutElement
{
    private readonly LayoutElement _owner;

    internal LayoutElementCollection(LayoutElement owner) => _owner = owner;

    protected override void InsertItem(int index, T item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Parent is { } previous)
        {
            var existing = ReferenceEquals(previous, _owner) ? IndexOf(item) : -1;
            if (existing >= 0)
            {
                base.RemoveItem(existing);
                if (existing < index)
                {
                    index--;
                }
            }
            else
            {
                previous.RemoveChild(item);
            }
        }
        base.InsertItem(Math.Min(index, Count), item);
        item.Parent = _owner;
        _owner.NotifyLayoutChanged();
    }

    protected override void RemoveItem(int index)
    {
        var item = this[index];
        base.RemoveItem(index);
        // The root is read before the element is cut off, so the manager still hears of it.
        var root = _owner.Root;
        item.Parent = null;
        root?.RaiseUpdated();
    }

    protected override void SetItem(int index, T item)
    {
        RemoveItem(index);
        InsertItem(index, item);
    }

    protected override void ClearItems()
    {
        while (Count > 0)
        {
            RemoveItem(Count - 1);
        }
    }
}

/// <summary>Dock size of a group inside its parent panel or group.</summary>
internal interface ILayoutPositionable
{
    GridLength DockWidth { get; }

    GridLength DockHeight { get; }

    /// <summary>Keeps a size the user dragged to, without rebuilding the shown tree.</summary>
    void KeepDockLength(bool width, GridLength length);
}

/// <summary>A layout group with children and a dock width and height (default: one star share).</summary>
public abstract class LayoutPositionableGroup<T> : LayoutElement, ILayoutPositionable where T : LayoutElement
{
    private GridLength _dockWidth = new(1, GridUnitType.Star);
    private GridLength _dockHeight = new(1, GridUnitType.Star);

    protected LayoutPositionableGroup() => Children = new LayoutElementCollection<T>(this);

    public LayoutElementCollection<T> Children { get; }

    public GridLength DockWidth
    {
        get => _dockWidth;
        set
        {
            _dockWidth = value;
            NotifyLayoutChanged();
        }
    }

    public GridLength DockHeight
    {
        get => _dockHeight;
        set
        {
            _dockHeight = value;
            NotifyLayoutChanged();
        }
    }

    internal override IEnumerable<LayoutElement> ChildElements => Children;

    internal override void RemoveChild(LayoutElement child)
    {
        if (child is T item)
        {
            Children.Remove(item);
        }
    }

    void ILayoutPositionable.KeepDockLength(bool width, GridLength length)
    {
        if (width)
        {
            _dockWidth = length;
        }
        else
        {
            _dockHeight = length;
        }
    }
}
