/*
 * Hosts documents and tool panes in one AvalonDock DockingManager, keyed by WorkbenchItemId, whose
 * Value becomes each layout element's ContentId so a saved layout can be matched back to its
 * views. The state has two parts: registries that remember what was opened (view, title, options,
 * and the tool panes' first-registration order), and layout maps that say which LayoutDocument or
 * LayoutAnchorable currently stands for each id. Opening writes the registry and then adds or
 * activates an element. Restoring or resetting the layout clears the maps and rebuilds them from
 * the registries, with _suspendFrameworkEvents muting close and activation notifications while the
 * layout is swapped. Each tool pane gets its own container inside a vertical right group or a
 * horizontal bottom group, ordered by placement StackOrder, and those groups are resolved lazily
 * after a restore.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Orientation = System.Windows.Controls.Orientation;

namespace EDFStudio.App.Workbench;

/// <summary>
/// <see cref="IWorkbenchHost"/> over an AvalonDock <see cref="DockingManager"/>.
/// Shell and feature code speak only the Workbench vocabulary, never AvalonDock
/// types. A tool pane's place comes from its <see cref="WorkbenchPanePlacement"/>.
/// </summary>
public sealed class AvalonDockWorkbenchHost : ContentControl, IWorkbenchHost, IWorkbenchLayoutHost
{
    /// <summary>
    /// Its Layout is replaced wholesale by InstallDefaultLayout and by deserialization, so every
    /// stored element reference must be re-resolved after either.
    /// </summary>
    private readonly DockingManager _manager;
    /// <summary>
    /// Document registrations survive layout rebuilds and are removed only when the manager reports
    /// that a document closed.
    /// </summary>
    private readonly Dictionary<WorkbenchItemId, DocumentRegistration> _documentRegistry = [];
    private readonly Dictionary<WorkbenchItemId, ToolPaneRegistration> _toolPaneRegistry = [];
    /// <summary>
    /// First-registration order of tool panes; it drives re-adding in ApplyDefaultLayout and
    /// EnsureRegisteredToolPanesPresent, and which container FindContainerHosting picks first.
    /// </summary>
    private readonly List<WorkbenchItemId> _toolPaneOrder = [];
    /// <summary>
    /// Live element per document id; it is cleared and rebuilt whenever the layout is swapped.
    /// </summary>
    private readonly Dictionary<WorkbenchItemId, LayoutDocument> _hosted = [];
    private readonly Dictionary<WorkbenchItemId, LayoutAnchorable> _toolPanes = [];
    /// <summary>
    /// Set by InstallDefaultLayout or ReacquirePanes before any document is added to it.
    /// </summary>
    private LayoutDocumentPane _documentPane = null!;
    /// <summary>
    /// After a restore both stack fields are null until EnsureRightStack or EnsureBottomStack
    /// resolves them against the new layout.
    /// </summary>
    private LayoutAnchorablePaneGroup _rightStack = null!;
    private LayoutAnchorablePaneGroup _bottomStack = null!;
    /// <summary>
    /// While true, the document-closed, document-closing and active-content handlers return early,
    /// so rebuilding a layout reports no closes, vetoes or activations.
    /// </summary>
    private bool _suspendFrameworkEvents;

    /// <summary>
    /// Fixed sizes in device-independent units for the right column width and the bottom row
    /// height.
    /// </summary>
    private const double RightRegionWidth = 340;
    private const double BottomRegionHeight = 190;

    public AvalonDockWorkbenchHost()
    {
        _manager = new DockingManager
        {
            AnchorableContextMenu = CreateToolPaneOptionsMenu(),
        };
        // Use the themed document header template when the application provides one.
        if (System.Windows.Application.Current?.TryFindResource("Workbench.DocumentHeaderTemplate") is DataTemplate headerTemplate)
        {
            _manager.DocumentHeaderTemplate = headerTemplate;
        }
        // Handlers are attached before the first layout is installed; the default layout starts
        // empty and is filled as content is opened.
        _manager.DocumentClosed += OnManagerDocumentClosed;
        _manager.ActiveContentChanged += OnManagerActiveContentChanged;
        InstallDefaultLayout();
        Content = _manager;
        // Brushes come from resource lookup; the Light value is only stored as CurrentTheme.
        ApplyTheme(WorkbenchTheme.Light);
    }

    private static ContextMenu CreateToolPaneOptionsMenu()
    {
        var menu = new ContextMenu();
        // The menu carries an accessible name and help text because its item headers contain
        // access-key underscores.
        AutomationProperties.SetName(menu, "Tool pane options");
        AutomationProperties.SetHelpText(menu, "Float, dock, auto-hide, or hide the active tool pane.");
        // Each item binds its Command by property name against the menu's DataContext, so the menu
        // itself holds no command logic.
        menu.Items.Add(CreateToolPaneMenuItem("_Float", "Float tool pane", "FloatCommand"));
        menu.Items.Add(CreateToolPaneMenuItem("_Dock", "Dock tool pane", "DockCommand"));
        menu.Items.Add(CreateToolPaneMenuItem("Dock as _Document", "Dock tool pane as document", "DockAsDocumentCommand"));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(CreateToolPaneMenuItem("_Auto Hide", "Auto-hide tool pane", "AutoHideCommand"));
        menu.Items.Add(CreateToolPaneMenuItem("_Hide", "Hide tool pane", "HideCommand"));
        return menu;
    }

    private static System.Windows.Controls.MenuItem CreateToolPaneMenuItem(string header, string accessibleName, string commandProperty)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header };
        // OneWay is enough because the menu only reads the command.
        item.SetBinding(System.Windows.Controls.MenuItem.CommandProperty, new System.Windows.Data.Binding(commandProperty)
        {
            Mode = System.Windows.Data.BindingMode.OneWay,
        });
        AutomationProperties.SetName(item, accessibleName);
        return item;
    }

    public event EventHandler<WorkbenchItemId>? DocumentClosed;

    public event EventHandler<WorkbenchDocumentClosingEventArgs>? DocumentClosing;

    public event EventHandler<WorkbenchItemId?>? ActiveDocumentChanged;

    public event EventHandler<WorkbenchItemId>? ToolPaneHidden;

    public event EventHandler<WorkbenchItemId>? ToolPaneActivated;

    public WorkbenchTheme CurrentTheme { get; private set; }

    public DockingManager DockingManager => _manager;

    /// <summary>
    /// Reads the layout map, not the registry: a registered document left out of a restored layout
    /// reports false.
    /// </summary>
    public bool IsHosting(WorkbenchItemId id) => _hosted.ContainsKey(id);

    public void OpenDocument(WorkbenchDocument document, FrameworkElement view, string? toolTip = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        OpenContent(document.Id, document.Title, view, canClose: true, toolTip);
    }

    /// <summary>
    /// The registration is always replaced, but an already hosted document is only activated; its
    /// existing LayoutDocument keeps its old title, tooltip and view until a rebuild re-reads the
    /// registry.
    /// </summary>
    public void OpenContent(WorkbenchItemId id, string title, FrameworkElement view, bool canClose, string? toolTip = null)
    {
        ArgumentNullException.ThrowIfNull(view);
        _documentRegistry[id] = new DocumentRegistration(view, title, toolTip, canClose);

        if (_hosted.ContainsKey(id))
        {
            ActivateDocument(id);
            return;
        }

        AddDocumentToLayout(id, _documentRegistry[id]);
    }

    private void AddDocumentToLayout(WorkbenchItemId id, DocumentRegistration reg)
    {
        // CanFloat follows CanClose, so content that cannot be closed cannot be floated either.
        var document = new LayoutDocument
        {
            ContentId = id.Value,
            Title = reg.Title,
            ToolTip = reg.ToolTip,
            Content = reg.View,
            CanClose = reg.CanClose,
            CanFloat = reg.CanClose,
        };
        // Lets DocumentClosing subscribers veto a close through OnDocumentClosing.
        document.Closing += OnDocumentClosing;

        _documentPane.Children.Add(document);
        _hosted[id] = document;
        // Each newly added document becomes the active one.
        document.IsActive = true;
    }

    public void ActivateDocument(WorkbenchItemId id)
    {
        // Unknown ids are ignored here and in CloseDocument and FloatDocument.
        if (_hosted.TryGetValue(id, out var document))
        {
            document.IsActive = true;
            document.IsSelected = true;
        }
    }

    public void CloseDocument(WorkbenchItemId id)
    {
        if (_hosted.TryGetValue(id, out var document))
        {
            document.Close();
        }
    }

    public void FloatDocument(WorkbenchItemId id)
    {
        if (_hosted.TryGetValue(id, out var document))
        {
            document.Float();
        }
    }

    public void ApplyTheme(WorkbenchTheme theme)
    {
        CurrentTheme = theme;
        // Falls back from the document-well brush to the general background brush, and keeps the
        // current value when neither key resolves.
        _manager.Background = ResolveBrush("Brush.WorkbenchDocumentWell") ?? ResolveBrush("Brush.WorkbenchBackground") ?? _manager.Background;
        _manager.Foreground = ResolveBrush("Brush.WorkbenchText") ?? _manager.Foreground;
        _manager.BorderBrush = ResolveBrush("Brush.WorkbenchBorder") ?? _manager.BorderBrush;
        _manager.InvalidateVisual();
    }

    /// <summary>
    /// A resource that exists but is not a Brush counts as missing, returning null so callers keep
    /// their current value.
    /// </summary>
    private System.Windows.Media.Brush? ResolveBrush(string resourceKey)
        => TryFindResource(resourceKey) as System.Windows.Media.Brush
           ?? System.Windows.Application.Current?.TryFindResource(resourceKey) as System.Windows.Media.Brush;

    private void OnManagerDocumentClosed(object? sender, DocumentClosedEventArgs e)
    {
        if (_suspendFrameworkEvents)
        {
            return;
        }
        // Documents without a ContentId cannot be mapped to an id and are ignored.
        var contentId = e.Document?.ContentId;
        if (string.IsNullOrEmpty(contentId))
        {
            return;
        }
        var id = WorkbenchItemId.FromSerialized(contentId);
        // Removing the registration as well means a later ApplyDefaultLayout will not bring the
        // closed document back.
        _hosted.Remove(id);
        _documentRegistry.Remove(id);
        DocumentClosed?.Invoke(this, id);
    }

    private void OnManagerActiveContentChanged(object? sender, EventArgs e)
    {
        if (_suspendFrameworkEvents)
        {
            return;
        }
        // ActiveContent is the view object set as Content, so the owner is found by reference;
        // documents are searched before tool panes, and a view in neither map raises nothing.
        if (_manager.ActiveContent is not FrameworkElement active)
        {
            return;
        }
        foreach (var (id, document) in _hosted)
        {
            if (ReferenceEquals(document.Content, active))
            {
                ActiveDocumentChanged?.Invoke(this, id);
                return;
            }
        }
        foreach (var (id, anchorable) in _toolPanes)
        {
            if (ReferenceEquals(anchorable.Content, active))
            {
                ToolPaneActivated?.Invoke(this, id);
                return;
            }
        }
    }

    public bool IsToolPaneRegistered(WorkbenchItemId id) => _toolPaneRegistry.ContainsKey(id);

    /// <summary>
    /// False for unknown ids and for panes not currently in the layout.
    /// </summary>
    public bool IsToolPaneVisible(WorkbenchItemId id)
        => _toolPanes.TryGetValue(id, out var anchorable) && anchorable.IsVisible;

    public void OpenToolPane(WorkbenchToolPane pane, FrameworkElement view, WorkbenchDockZone zone, string? toolTip = null, bool isVisibleByDefault = true)
    {
        ArgumentNullException.ThrowIfNull(pane);
        ArgumentNullException.ThrowIfNull(view);
        // Container choice later reads pane.Placement.Zone; the zone argument is only stored in
        // the registration.
        var id = pane.ItemId;
        // Only the first registration records a position, so re-registering keeps the pane's place
        // in the order.
        if (!_toolPaneRegistry.ContainsKey(id))
        {
            _toolPaneOrder.Add(id);
        }

        _toolPaneRegistry[id] = new ToolPaneRegistration(pane, view, zone, toolTip, isVisibleByDefault);

        // An anchorable already in the layout is shown and activated; it keeps its current title
        // and view.
        if (_toolPanes.ContainsKey(id))
        {
            ShowToolPane(id);
            return;
        }

        AddToolPaneToLayout(id, _toolPaneRegistry[id]);
    }

    private void AddToolPaneToLayout(WorkbenchItemId id, ToolPaneRegistration reg)
    {
        // CanClose is false so the user can only hide the pane, which keeps the anchorable and its
        // map entry for ShowToolPane.
        var anchorable = new LayoutAnchorable
        {
            ContentId = id.Value,
            Title = reg.Pane.DefaultTitle,
            ToolTip = reg.ToolTip,
            Content = reg.View,
            CanClose = false,
            CanHide = true,
            CanFloat = true,
            CanAutoHide = true,
        };
        anchorable.Hiding += OnAnchorableHiding;

        // Every call creates a new container, so each tool pane sits in a container of its own.
        var container = TargetContainerFor(reg.Pane);
        container.Children.Add(anchorable);
        _toolPanes[id] = anchorable;
        // Panes hidden by default are still added and then hidden, so ShowToolPane can reveal them
        // later.
        if (reg.IsVisibleByDefault)
        {
            anchorable.IsActive = true;
        }
        else
        {
            anchorable.Hide();
        }
    }

    /// <summary>
    /// The anchorable pane that will host <paramref name="pane"/>. Right/Left
    /// panes stack as container panes of one vertical stack; Bottom panes stack
    /// in one horizontal row. Each container's size follows its pane's placement.
    /// </summary>
    private LayoutAnchorablePane TargetContainerFor(WorkbenchToolPane pane)
        => pane.Placement.Zone switch
        {
            WorkbenchDockZone.Right => CreateStackContainer(EnsureRightStack(), pane.Placement),
            WorkbenchDockZone.Left => CreateStackContainer(EnsureRightStack(), pane.Placement),
            _ => CreateStackContainer(EnsureBottomStack(), pane.Placement),
        };

    private LayoutAnchorablePane CreateStackContainer(LayoutAnchorablePaneGroup stack, WorkbenchPanePlacement placement)
    {
        // Star sizing runs along the stack's axis and Auto across it; in a vertical stack,
        // proportions 2 and 1 give heights of two thirds and one third.
        var container = new LayoutAnchorablePane
        {
            DockHeight = stack.Orientation == Orientation.Vertical
                ? new GridLength(placement.DefaultProportion, GridUnitType.Star)
                : GridLength.Auto,
            DockWidth = stack.Orientation == Orientation.Horizontal
                ? new GridLength(placement.DefaultProportion, GridUnitType.Star)
                : GridLength.Auto,
        };

        // Inserts before the first container with a strictly greater order; with existing orders
        // 0, 2, 5 and a new StackOrder of 3 the index becomes 2, and equal orders keep their
        // arrival sequence.
        var insertIndex = stack.Children.Count;
        for (var i = 0; i < stack.Children.Count; i++)
        {
            if (stack.Children[i] is LayoutAnchorablePane existing
                && ContainerStackOrder(existing) > placement.StackOrder)
            {
                insertIndex = i;
                break;
            }
        }

        stack.Children.Insert(insertIndex, container);
        return container;
    }

    /// <summary>
    /// A container's order is that of its first anchorable's registration; empty or unregistered
    /// containers give int.MaxValue and so sort last.
    /// </summary>
    private int ContainerStackOrder(LayoutAnchorablePane container)
    {
        var firstContentId = container.Children.OfType<LayoutAnchorable>().FirstOrDefault()?.ContentId;
        if (firstContentId is { Length: > 0 }
            && _toolPaneRegistry.TryGetValue(WorkbenchItemId.FromSerialized(firstContentId), out var registration))
        {
            return registration.Pane.Placement.StackOrder;
        }
        return int.MaxValue;
    }

    public void ShowToolPane(WorkbenchItemId id)
    {
        if (!_toolPanes.TryGetValue(id, out var anchorable))
        {
            return;
        }
        // Show is called only for hidden panes; activation and selection follow in every case.
        if (anchorable.IsHidden)
        {
            anchorable.Show();
        }

        anchorable.IsActive = true;
        anchorable.IsSelected = true;
    }

    public void HideToolPane(WorkbenchItemId id)
    {
        // Skips panes that are unknown or already hidden.
        if (_toolPanes.TryGetValue(id, out var anchorable) && !anchorable.IsHidden)
        {
            anchorable.Hide();
        }
    }

    // Fires ToolPaneHidden whenever a tool pane is being hidden.
    private void OnAnchorableHiding(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Anchorables without a ContentId raise nothing, and the hide is never cancelled here.
        if (sender is LayoutAnchorable anchorable
            && anchorable.ContentId is { Length: > 0 } contentId)
        {
            ToolPaneHidden?.Invoke(this, WorkbenchItemId.FromSerialized(contentId));
        }
    }

    public string SerializeLayout()
    {
        // Each element's ContentId is written into the XML, which is what
        // OnLayoutSerializationCallback maps back to registered views.
        var serializer = new XmlLayoutSerializer(_manager);
        using var sw = new StringWriter();
        serializer.Serialize(sw);
        return sw.ToString();
    }

    /// <summary>
    /// Restores a saved AvalonDock layout XML. Every leaf revives as a
    /// placeholder whose <c>ContentId</c> is the pane's item id; the callback
    /// re-faces it from the registries. Returns false on any failure.
    /// </summary>
    public bool TryRestoreLayout(string layoutXml)
    {
        // Empty or whitespace input is rejected before the current layout is touched.
        if (string.IsNullOrWhiteSpace(layoutXml))
        {
            return false;
        }
        // The previous flag value is saved so a nested call restores the outer caller's state
        // rather than clearing it.
        var previousSuspend = _suspendFrameworkEvents;
        _suspendFrameworkEvents = true;
        try
        {
            var serializer = new XmlLayoutSerializer(_manager);
            // The callback is attached only for this Deserialize call and detached in finally even
            // if Deserialize throws.
            serializer.LayoutSerializationCallback += OnLayoutSerializationCallback;
            try
            {
                using var reader = new StringReader(layoutXml);
                serializer.Deserialize(reader);
            }
            finally
            {
                serializer.LayoutSerializationCallback -= OnLayoutSerializationCallback;
            }
            // Order matters: the document pane and cleared stacks come first, the maps next, then
            // re-adding lost panes (which uses the maps through FindContainerHosting), then
            // handler rewiring so re-added panes are covered, and clamping last.
            ReacquirePanes();
            RebuildCurrentLayoutMaps();
            EnsureRegisteredToolPanesPresent();
            RewireAnchorableHidingHandlers();
            RewireDocumentClosingHandlers();
            ClampFloatingWindows();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            _suspendFrameworkEvents = previousSuspend;
        }
    }

    /// <summary>
    /// Discards the current layout and arrangement maps, rebuilds the default
    /// arrangement, and re-homes every currently-registered document and tool
    /// pane.
    /// </summary>
    public void ApplyDefaultLayout()
    {
        var previousSuspend = _suspendFrameworkEvents;
        _suspendFrameworkEvents = true;
        try
        {
            // Views are detached from the outgoing elements first so the same instances can be
            // placed into the new layout.
            DetachCurrentContent();
            InstallDefaultLayout();
            // The maps are cleared only after the new layout exists, since the old elements are
            // being discarded.
            _hosted.Clear();
            _toolPanes.Clear();
            // Registration order is used so panes with equal StackOrder keep their original
            // sequence.
            foreach (var id in _toolPaneOrder)
            {
                if (_toolPaneRegistry.TryGetValue(id, out var reg))
                {
                    AddToolPaneToLayout(id, reg);
                }
            }
            // Each re-added document becomes active in turn.
            foreach (var (id, reg) in _documentRegistry)
            {
                AddDocumentToLayout(id, reg);
            }
        }
        finally
        {
            _suspendFrameworkEvents = previousSuspend;
        }
    }

    private void OnLayoutSerializationCallback(object? sender, LayoutSerializationCallbackEventArgs e)
    {
        // Called once per content element during Deserialize to give the placeholder its view.
        var contentId = e.Model?.ContentId;
        if (string.IsNullOrEmpty(contentId))
        {
            e.Cancel = true;
            return;
        }

        var id = WorkbenchItemId.FromSerialized(contentId);
        // The tool-pane registry is checked first, so an id present in both registries receives
        // the tool pane's view.
        if (_toolPaneRegistry.TryGetValue(id, out var toolReg))
        {
            e.Content = toolReg.View;
            return;
        }
        if (_documentRegistry.TryGetValue(id, out var docReg))
        {
            e.Content = docReg.View;
            return;
        }
        // Ids in neither registry are cancelled, so that content is not restored.
        e.Cancel = true;
    }

    private void RebuildCurrentLayoutMaps()
    {
        _hosted.Clear();
        _toolPanes.Clear();
        // An element is mapped only when its id is registered for the matching kind, so a
        // LayoutAnchorable whose id is only a document registration stays out of both maps.
        foreach (var content in _manager.Layout.Descendents().OfType<LayoutContent>())
        {
            if (string.IsNullOrEmpty(content.ContentId))
            {
                continue;
            }
            var id = WorkbenchItemId.FromSerialized(content.ContentId);
            switch (content)
            {
                case LayoutAnchorable anchorable when _toolPaneRegistry.ContainsKey(id):
                    _toolPanes[id] = anchorable;
                    break;
                case LayoutDocument document when _documentRegistry.ContainsKey(id):
                    _hosted[id] = document;
                    break;
            }
        }
    }

    /// <summary>
    /// A restored layout that lost a registered tool pane's anchorable gets it
    /// re-added among its zone's containers so the pane stays reachable.
    /// </summary>
    private void EnsureRegisteredToolPanesPresent()
    {
        // Runs after the maps are rebuilt, so only tool panes absent from the restored layout are
        // re-added; registered documents that are missing stay registered but unhosted until
        // OpenContent adds them.
        foreach (var id in _toolPaneOrder)
        {
            if (!_toolPanes.ContainsKey(id) && _toolPaneRegistry.TryGetValue(id, out var reg))
            {
                AddToolPaneToLayout(id, reg);
            }
        }
    }

    private void RewireAnchorableHidingHandlers()
    {
        // Deserialize builds fresh anchorables whose Hiding subscription must
        // be re-established (idempotent: -= then +=).
        foreach (var anchorable in _toolPanes.Values)
        {
            anchorable.Hiding -= OnAnchorableHiding;
            anchorable.Hiding += OnAnchorableHiding;
        }
    }

    private void RewireDocumentClosingHandlers()
    {
        // Deserialize builds fresh documents whose Closing subscription must
        // be re-established (idempotent: -= then +=).
        foreach (var document in _hosted.Values)
        {
            document.Closing -= OnDocumentClosing;
            document.Closing += OnDocumentClosing;
        }
    }

    private void OnDocumentClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_suspendFrameworkEvents)
        {
            return;
        }
        if (sender is LayoutDocument document && document.ContentId is { Length: > 0 } contentId)
        {
            // The handler's Cancel is copied back, so any subscriber setting it vetoes the close.
            var args = new WorkbenchDocumentClosingEventArgs(WorkbenchItemId.FromSerialized(contentId));
            DocumentClosing?.Invoke(this, args);
            e.Cancel = args.Cancel;
        }
    }

    /// <summary>
    /// Floating positions adopted from a restore are clamped against the
    /// monitors' work areas.
    /// </summary>
    private void ClampFloatingWindows()
    {
        // Work areas are read once per restore and reused for every floating element.
        var workAreas = MonitorLayout.WorkAreas();
        foreach (var content in _manager.Layout.Descendents().OfType<LayoutContent>())
        {
            // Elements whose floating geometry is all zero are skipped as never floated.
            if (!(content.FloatingWidth > 0 || content.FloatingHeight > 0
                || content.FloatingLeft != 0 || content.FloatingTop != 0))
            {
                continue;
            }
            // All four clamped values are written back, so size can shrink as well as position
            // shift.
            var clamped = MonitorGeometry.Clamp(
                new Rect(content.FloatingLeft, content.FloatingTop, content.FloatingWidth, content.FloatingHeight),
                workAreas);
            content.FloatingLeft = clamped.X;
            content.FloatingTop = clamped.Y;
            content.FloatingWidth = clamped.Width;
            content.FloatingHeight = clamped.Height;
        }
    }

    /// <summary>
    /// A view may hold one logical parent; detach every surface from the
    /// outgoing layout so rebuilding reuses the same view instances.
    /// </summary>
    private void DetachCurrentContent()
    {
        // Without a layout there are no views to release.
        if (_manager.Layout is null)
        {
            return;
        }
        foreach (var content in _manager.Layout.Descendents().OfType<LayoutContent>())
        {
            // Clearing Content releases the view from the old element so it can take a new logical
            // parent.
            content.Content = null!;
        }
    }

    private void InstallDefaultLayout()
    {
        // Fresh pane objects are created each time, replacing any references into an earlier
        // layout.
        _documentPane = new LayoutDocumentPane();
        _rightStack = new LayoutAnchorablePaneGroup
        {
            Orientation = Orientation.Vertical,
            DockWidth = new GridLength(RightRegionWidth),
        };
        _bottomStack = new LayoutAnchorablePaneGroup
        {
            Orientation = Orientation.Horizontal,
            DockHeight = new GridLength(BottomRegionHeight),
        };

        // document above the bottom stack, right stack beside them
        var centerColumn = new LayoutPanel { Orientation = Orientation.Vertical };
        centerColumn.Children.Add(_documentPane);
        centerColumn.Children.Add(_bottomStack);

        // The center column comes first and the right stack second, placing the right stack on the
        // right edge.
        var root = new LayoutPanel { Orientation = Orientation.Horizontal };
        root.Children.Add(centerColumn);
        root.Children.Add(_rightStack);

        _manager.Layout = new LayoutRoot { RootPanel = root };
    }

    /// <summary>
    /// Grabs the document pane of a freshly deserialized layout; when none is
    /// present, a document pane is added to the root panel.
    /// </summary>
    private void ReacquirePanes()
    {
        // Deserialize is expected to leave a layout in place; the null-forgiving operator relies
        // on that.
        var root = _manager.Layout!;
        // The first document pane in tree order receives new documents; any other document panes
        // keep only the documents restored into them.
        _documentPane = root.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault()
                        ?? CreateDocumentPane(root);
        // The stacks are resolved again on demand by the Ensure helpers.
        _rightStack = null!;
        _bottomStack = null!;
    }

    /// <summary>
    /// The right stack: restored from the current layout (the group that holds
    /// right-placed panes), otherwise created and attached to the root panel as
    /// the rightmost region.
    /// </summary>
    private LayoutAnchorablePaneGroup EnsureRightStack()
    {
        // A cached stack is reused only while it belongs to the current layout.
        if (IsAttached(_rightStack))
        {
            return _rightStack;
        }
        // Adopts the parent group of the first Right-zone pane's container in registration order;
        // Left-zone panes are not consulted here.
        if (FindContainerHosting(WorkbenchDockZone.Right)?.Parent is LayoutAnchorablePaneGroup restored)
        {
            return _rightStack = restored;
        }
        var created = new LayoutAnchorablePaneGroup
        {
            Orientation = Orientation.Vertical,
            DockWidth = new GridLength(RightRegionWidth),
        };
        // Appended as the root panel's last child, which is the rightmost slot in a horizontal
        // root.
        RootPanel().Children.Add(created);
        return _rightStack = created;
    }

    /// <summary>
    /// The bottom row, with the same restored-or-created contract; a surviving
    /// bottom container that sits directly in a panel is wrapped into the new
    /// row at its slot.
    /// </summary>
    private LayoutAnchorablePaneGroup EnsureBottomStack()
    {
        if (IsAttached(_bottomStack))
        {
            return _bottomStack;
        }
        if (FindContainerHosting(WorkbenchDockZone.Bottom)?.Parent is LayoutAnchorablePaneGroup restored)
        {
            return _bottomStack = restored;
        }
        var created = new LayoutAnchorablePaneGroup
        {
            Orientation = Orientation.Horizontal,
            DockHeight = new GridLength(BottomRegionHeight),
        };
        // A bottom container exists but its parent is not a group, so a new row is built around
        // it.
        if (FindContainerHosting(WorkbenchDockZone.Bottom) is { } seed)
        {
            // Replace the container with the new row and move it inside.
            if (seed.Parent is LayoutPanel holder)
            {
                var index = holder.Children.IndexOf(seed);
                holder.Children.Remove(seed);
                holder.Children.Insert(index, created);
                // The row is horizontal, so the moved container is sized by a star width taken
                // from its placement proportion.
                seed.DockWidth = new GridLength(BottomContainerProportion(seed), GridUnitType.Star);
                created.Children.Add(seed);
                return _bottomStack = created;
            }
        }
        // No surviving bottom containers: the row joins the document's panel.
        var holderPanel = _documentPane.Parent as LayoutPanel ?? RootPanel();
        holderPanel.Children.Add(created);
        return _bottomStack = created;
    }

    private double BottomContainerProportion(LayoutAnchorablePane container)
    {
        // Uses the first anchorable's id; an empty container or an unregistered id gives a
        // proportion of 1.
        var contentId = container.Children.OfType<LayoutAnchorable>().FirstOrDefault()?.ContentId;
        if (contentId is null
            || !_toolPaneRegistry.TryGetValue(WorkbenchItemId.FromSerialized(contentId), out var registration))
        {
            return 1d;
        }
        return registration.Pane.Placement.DefaultProportion;
    }

    private LayoutAnchorablePane? FindContainerHosting(WorkbenchDockZone zone)
    {
        // Returns the container of the first pane in registration order that is registered for the
        // zone, mapped in the layout, and attached to the current layout.
        foreach (var id in _toolPaneOrder)
        {
            if (_toolPaneRegistry.TryGetValue(id, out var reg)
                && reg.Pane.Placement.Zone == zone
                && _toolPanes.TryGetValue(id, out var anchorable)
                && anchorable.Parent is LayoutAnchorablePane container
                && IsAttached(container))
            {
                return container;
            }
        }
        return null;
    }

    private LayoutPanel RootPanel()
    {
        var root = _manager.Layout!;
        // Creates a horizontal root panel when the layout has none, so callers always get a panel
        // to add to.
        return root.RootPanel ?? (root.RootPanel = new LayoutPanel { Orientation = Orientation.Horizontal });
    }

    /// <summary>
    /// An element is attached only if its Root is the current layout; null elements and elements
    /// from a replaced layout give false.
    /// </summary>
    private bool IsAttached(LayoutElement? element) => element is not null && element.Root == _manager.Layout;

    /// <summary>
    /// Static so ReacquirePanes can call it before _documentPane is assigned; it uses the same
    /// root-panel fallback as RootPanel.
    /// </summary>
    private static LayoutDocumentPane CreateDocumentPane(LayoutRoot root)
    {
        var pane = new LayoutDocumentPane();
        var panel = root.RootPanel ?? (root.RootPanel = new LayoutPanel { Orientation = Orientation.Horizontal });
        panel.Children.Add(pane);
        return pane;
    }

    /// <summary>
    /// Captures what AddDocumentToLayout needs to rebuild a document element after a layout reset
    /// or restore.
    /// </summary>
    private readonly record struct DocumentRegistration(
        FrameworkElement View,
        string Title,
        string? ToolTip,
        bool CanClose);

    /// <summary>
    /// Captures what AddToolPaneToLayout needs to rebuild an anchorable; placement is read from
    /// Pane.
    /// </summary>
    private readonly record struct ToolPaneRegistration(
        WorkbenchToolPane Pane,
        FrameworkElement View,
        WorkbenchDockZone Zone,
        string? ToolTip,
        bool IsVisibleByDefault);
}
