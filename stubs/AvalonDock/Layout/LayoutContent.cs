// Stand-in for Dirkster.AvalonDock's LayoutContent, LayoutDocument and LayoutAnchorable. Own code
// written from what EDFStudio.App/src/Workbench/AvalonDockWorkbenchHost.cs calls: ContentId,
// Title, ToolTip, Content, CanClose, CanFloat, IsActive, IsSelected, Floating*, Float(); on
// documents Closing and Close(); on tool panes CanHide, CanAutoHide, Hiding, Hide(), Show(),
// IsHidden, IsVisible.
using System.ComponentModel;

namespace AvalonDock.Layout;

/// <summary>A leaf of the layout: a document or a tool pane, carrying the caller's view.</summary>
public abstract class LayoutContent : LayoutElement
{
    private string? _title;
    private object? _toolTip;
    private object? _content;
    private bool _canClose = true;
    private bool _isSelected;

    /// <summary>The caller's key for this content; it is what the layout serializer writes.</summary>
    public string? ContentId { get; set; }

    public string? Title
    {
        get => _title;
        set
        {
            _title = value;
            NotifyLayoutChanged();
        }
    }

    public object? ToolTip
    {
        get => _toolTip;
        set
        {
            _toolTip = value;
            NotifyLayoutChanged();
        }
    }

    /// <summary>The view shown for this content.</summary>
    public object? Content
    {
        get => _content;
        set
        {
            _content = value;
            NotifyLayoutChanged();
        }
    }

    public bool CanClose
    {
        get => _canClose;
        set
        {
            _canClose = value;
            NotifyLayoutChanged();
        }
    }

    public bool CanFloat { get; set; } = true;

    /// <summary>
    /// True while this is the layout's active content. Setting it also selects the content in
    /// its pane and makes the docking manager raise ActiveContentChanged.
    /// </summary>
    public bool IsActive
    {
        get => Root?.ActiveContent is { } active && ReferenceEquals(active, this);
        set
        {
            if (Root is not { } root)
            {
                return;
            }
            if (value)
            {
                IsSelected = true;
                root.SetActiveContent(this);
            }
            else if (IsActive)
            {
                root.SetActiveContent(null);
            }
        }
    }

    /// <summary>True for the content its pane shows; selecting one deselects its siblings.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Selecting an already selected content still deselects its siblings: a content that
            // moved into another pane may meet a selected sibling there.
            if (_isSelected == value && !value)
            {
                return;
            }
            _isSelected = value;
            if (value && Parent is { } pane && pane is not LayoutRoot)
            {
                foreach (var sibling in pane.ChildElements.OfType<LayoutContent>())
                {
                    if (!ReferenceEquals(sibling, this))
                    {
                        sibling._isSelected = false;
                    }
                }
            }
            if (Parent is { } parent)
            {
                Root?.RaiseSelectionChanged(parent);
            }
        }
    }

    // Window position and size while floating. They are kept after the content docks again,
    // so a later float reopens where it was.
    public double FloatingLeft { get; set; }

    public double FloatingTop { get; set; }

    public double FloatingWidth { get; set; }

    public double FloatingHeight { get; set; }

    internal bool IsFloating => Parent is LayoutRoot root && root.Floating.Contains(this);

    /// <summary>The pane this content was docked in before it floated or was hidden.</summary>
    internal LayoutElement? PreviousContainer { get; set; }

    internal int PreviousContainerIndex { get; set; }

    /// <summary>Takes the content out of its pane into its own window.</summary>
    public void Float()
    {
        if (Root is not { } root || IsFloating)
        {
            return;
        }
        var wasActive = IsActive;
        RememberContainer();
        root.Floating.Add(this);
        if (wasActive)
        {
            root.SetActiveContent(this);
        }
    }

    /// <summary>
    /// Puts a floating, hidden or document-docked content back into the pane it came from, or,
    /// when that pane is gone, into the first pane of its kind (created when there is none).
    /// </summary>
    internal void Dock()
    {
        if (Root is not { } root)
        {
            return;
        }
        var wasActive = IsActive;
        var target = PreviousContainer is { } previous && ReferenceEquals(previous.Root, root) && Accepts(previous)
            ? previous
            : FallbackContainer(root);
        var index = Math.Clamp(PreviousContainerIndex, 0, target.ChildElements.Count());
        switch (target)
        {
            case LayoutDocumentPane documentPane:
                documentPane.Children.Insert(index, this);
                break;
            case LayoutAnchorablePane anchorablePane:
                anchorablePane.Children.Insert(index, (LayoutAnchorable)this);
                break;
        }
        IsSelected = true;
        if (wasActive)
        {
            root.SetActiveContent(this);
        }
    }

    /// <summary>Records the current pane, unless the content is floating (it keeps its docked pane).</summary>
    internal void RememberContainer()
    {
        if (Parent is LayoutRoot || Parent is null)
        {
            return;
        }
        PreviousContainer = Parent;
        PreviousContainerIndex = Parent.ChildElements.ToList().IndexOf(this);
    }

    internal void KeepFloatingBounds(double left, double top, double width, double height)
    {
        FloatingLeft = left;
        FloatingTop = top;
        FloatingWidth = width;
        FloatingHeight = height;
    }

    private bool Accepts(LayoutElement container)
        => container is LayoutDocumentPane || (container is LayoutAnchorablePane && this is LayoutAnchorable);

    private LayoutElement FallbackContainer(LayoutRoot root)
    {
        var panes = root.Descendents().OfType<LayoutElement>().Where(e => ReferenceEquals(e.Root, root));
        LayoutElement? found = this is LayoutAnchorable
            ? panes.OfType<LayoutAnchorablePane>().FirstOrDefault()
            : panes.OfType<LayoutDocumentPane>().FirstOrDefault();
        if (found is not null)
        {
            return found;
        }
        LayoutElement created = this is LayoutAnchorable ? new LayoutAnchorablePane() : new LayoutDocumentPane();
        (root.RootPanel ??= new LayoutPanel()).Children.Add(created);
        return created;
    }
}

/// <summary>A document: closable, shown as a tab of a document pane.</summary>
public sealed class LayoutDocument : LayoutContent
{
    /// <summary>Raised by <see cref="Close"/>; setting Cancel keeps the document open.</summary>
    public event EventHandler<CancelEventArgs>? Closing;

    /// <summary>
    /// Closes the document unless a Closing handler cancels. The next document of the same pane
    /// becomes active when this one was, and the docking manager raises DocumentClosed.
    /// </summary>
    public void Close()
    {
        var args = new CancelEventArgs();
        Closing?.Invoke(this, args);
        if (args.Cancel)
        {
            return;
        }
        var root = Root;
        var wasActive = IsActive;
        var pane = Parent as LayoutDocumentPane;
        Parent?.RemoveChild(this);
        if (root is null)
        {
            return;
        }
        if (wasActive)
        {
            var next = pane?.Children.FirstOrDefault(c => c.IsSelected) ?? pane?.Children.LastOrDefault();
            if (next is not null)
            {
                next.IsSelected = true;
            }
            root.SetActiveContent(next);
        }
        root.Manager?.RaiseDocumentClosed(this);
    }
}

/// <summary>A tool pane: hidden rather than closed, and shown again where it was.</summary>
public sealed class LayoutAnchorable : LayoutContent
{
    private bool _isAutoHidden;

    public bool CanHide { get; set; } = true;

    public bool CanAutoHide { get; set; } = true;

    /// <summary>Raised by <see cref="Hide"/>; setting Cancel keeps the pane shown.</summary>
    public event EventHandler<CancelEventArgs>? Hiding;

    public bool IsHidden => Parent is LayoutRoot root && root.Hidden.Contains(this);

    /// <summary>True while the pane is in a layout and not hidden (docked, auto-hidden or floating).</summary>
    public bool IsVisible => Root is not null && !IsHidden;

    /// <summary>Collapsed to its title bar until it is pinned again.</summary>
    internal bool IsAutoHidden
    {
        get => _isAutoHidden;
        set
        {
            _isAutoHidden = value;
            NotifyLayoutChanged();
        }
    }

    /// <summary>Hides the pane unless a Hiding handler cancels; it remembers where it was docked.</summary>
    public void Hide()
    {
        if (Root is not { } root || IsHidden)
        {
            return;
        }
        var args = new CancelEventArgs();
        Hiding?.Invoke(this, args);
        if (args.Cancel)
        {
            return;
        }
        var wasActive = IsActive;
        RememberContainer();
        root.Hidden.Add(this);
        if (wasActive)
        {
            root.SetActiveContent(null);
        }
    }

    /// <summary>Shows a hidden pane again in the pane it was hidden from.</summary>
    public void Show()
    {
        if (IsHidden)
        {
            Dock();
        }
    }

    /// <summary>Moves the pane into the document area as a tab.</summary>
    internal void DockAsDocument()
    {
        if (Root is not { } root || Parent is LayoutDocumentPane)
        {
            return;
        }
        var documentPane = root.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault();
        if (documentPane is null)
        {
            return;
        }
        var wasActive = IsActive;
        RememberContainer();
        documentPane.Children.Add(this);
        IsSelected = true;
        if (wasActive)
        {
            root.SetActiveContent(this);
        }
    }
}
