// Stand-in for Dirkster.AvalonDock's DockingManager: a WPF control that shows a LayoutRoot (a
// document pane with closable tabs, anchorable panes with title bar, tabs and options menu, pane
// groups and panels with splitters, floating windows) and reports closes and activation. Own code
// written from what EDFStudio.App/src/Workbench/AvalonDockWorkbenchHost.cs calls:
// AnchorableContextMenu, DocumentHeaderTemplate, DocumentClosed, ActiveContentChanged,
// ActiveContent, Layout, and the Control members Background, Foreground and BorderBrush.
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using AvalonDock.Controls;
using AvalonDock.Layout;

namespace AvalonDock;

/// <summary>Shows a <see cref="LayoutRoot"/> and lets the user switch, close, hide and float its contents.</summary>
public class DockingManager : Control
{
    private const string RootPartName = "PART_Root";

    private readonly List<ContentControl> _contentHosts = [];
    private readonly Dictionary<LayoutElement, Action> _selectionViews = [];
    private readonly Dictionary<LayoutContent, Window> _floatingWindows = [];
    private LayoutRoot? _layout;
    private DataTemplate? _documentHeaderTemplate;
    private Border? _rootBorder;
    private UIElement? _shownTree;
    private bool _rebuildPending;
    private bool _building;
    private bool _closingFloatingWindow;
    private bool _ownerClosing;
    private Window? _ownerWindow;

    public DockingManager()
    {
        // The template is a single Border, and the whole layout is built in code into its child.
        // In AvalonDock, the default template also holds the side panels that show auto-hidden
        // anchorables at the edges of the manager.
        var border = new FrameworkElementFactory(typeof(Border), RootPartName);
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        Template = new ControlTemplate(typeof(DockingManager)) { VisualTree = border };
        Focusable = false;
        Loaded += OnLoaded;
    }

    /// <summary>Raised after a document left the layout through <see cref="LayoutDocument.Close"/>.</summary>
    public event EventHandler<DocumentClosedEventArgs>? DocumentClosed;

    /// <summary>Raised when <see cref="ActiveContent"/> changes.</summary>
    public event EventHandler? ActiveContentChanged;

    /// <summary>The menu a tool pane's title bar opens; its data context is that pane's <see cref="LayoutAnchorableItem"/>.</summary>
    public ContextMenu? AnchorableContextMenu { get; set; }

    /// <summary>Template of a document tab's header; its data context is the <see cref="LayoutDocument"/>.</summary>
    public DataTemplate? DocumentHeaderTemplate
    {
        // In this stub, DocumentHeaderTemplate is a plain property whose setter only schedules a
        // rebuild. In AvalonDock it is a dependency property, so it can be bound or set from a
        // style.
        get => _documentHeaderTemplate;
        set
        {
            _documentHeaderTemplate = value;
            ScheduleRebuild();
        }
    }

    /// <summary>The view (<see cref="LayoutContent.Content"/>) of the active content, or null.</summary>
    public object? ActiveContent => _layout?.ActiveContent?.Content;

    public LayoutRoot? Layout
    {
        get => _layout;
        set
        {
            if (ReferenceEquals(_layout, value))
            {
                return;
            }
            var previousActive = ActiveContent;
            if (_layout is not null)
            {
                _layout.Updated -= OnLayoutUpdated;
                _layout.SelectionChanged -= OnLayoutSelectionChanged;
                _layout.ActiveContentChanged -= OnLayoutActiveContentChanged;
                _layout.Manager = null;
            }
            if (value?.Manager is { } otherManager && !ReferenceEquals(otherManager, this))
            {
                otherManager.Layout = null;
            }
            _layout = value;
            if (value is not null)
            {
                value.Manager = this;
                value.Updated += OnLayoutUpdated;
                value.SelectionChanged += OnLayoutSelectionChanged;
                value.ActiveContentChanged += OnLayoutActiveContentChanged;
            }
            ScheduleRebuild();
            if (!ReferenceEquals(previousActive, ActiveContent))
            {
                ActiveContentChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _rootBorder = GetTemplateChild(RootPartName) as Border;
        if (_rootBorder is not null)
        {
            _rootBorder.Child = _shownTree;
        }
    }

    internal void RaiseDocumentClosed(LayoutDocument document)
        => DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(document));

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (!ReferenceEquals(owner, _ownerWindow))
        {
            if (_ownerWindow is not null)
            {
                _ownerWindow.Closing -= OnOwnerWindowClosing;
            }
            _ownerWindow = owner;
            if (owner is not null)
            {
                owner.Closing += OnOwnerWindowClosing;
            }
        }
        // Floating windows open only once the manager is on screen.
        ScheduleRebuild();
    }

    private void OnOwnerWindowClosing(object? sender, CancelEventArgs e)
    {
        if (e.Cancel)
        {
            return;
        }
        // Owned floating windows close with the main window; that must not hide or close their
        // contents, or the layout saved on exit would lose them. A close that a later handler
        // cancels is forgotten on the next dispatcher turn.
        _ownerClosing = true;
        Dispatcher.InvokeAsync(() => _ownerClosing = false, DispatcherPriority.Normal);
    }

    private void OnLayoutUpdated(object? sender, EventArgs e) => ScheduleRebuild();

    private void OnLayoutActiveContentChanged(object? sender, EventArgs e)
        => ActiveContentChanged?.Invoke(this, EventArgs.Empty);

    private void OnLayoutSelectionChanged(object? sender, LayoutElement pane)
    {
        if (!_rebuildPending && _selectionViews.TryGetValue(pane, out var update))
        {
            update();
        }
    }

    /// <summary>Changes are gathered and shown once, after the caller's batch of layout edits.</summary>
    private void ScheduleRebuild()
    {
        if (_rebuildPending)
        {
            return;
        }
        _rebuildPending = true;
        Dispatcher.InvokeAsync(Rebuild, DispatcherPriority.Normal);
    }

    private void Rebuild()
    {
        _rebuildPending = false;
        _building = true;
        try
        {
            // A view can have one parent only: the previous hosts let go of every view first.
            foreach (var host in _contentHosts)
            {
                host.Content = null;
            }
            _contentHosts.Clear();
            _selectionViews.Clear();
            _shownTree = _layout?.RootPanel is { } panel ? BuildElement(panel) : null;
            if (_rootBorder is not null)
            {
                _rootBorder.Child = _shownTree;
            }
            SyncFloatingWindows();
        }
        finally
        {
            _building = false;
        }
    }

    private UIElement? BuildElement(LayoutElement element) => element switch
    {
        LayoutPanel panel => BuildSplit(panel.Children, panel.Orientation),
        LayoutAnchorablePaneGroup group => BuildSplit(group.Children, group.Orientation),
        LayoutDocumentPane documentPane => BuildDocumentPane(documentPane),
        LayoutAnchorablePane anchorablePane when anchorablePane.Children.Count > 0 => BuildAnchorablePane(anchorablePane),
        _ => null,
    };

    /// <summary>Children side by side or stacked, sized by their dock width or height, with splitters between.</summary>
    private UIElement? BuildSplit(IEnumerable<LayoutElement> children, Orientation orientation)
    {
        var parts = children
            .Select(child => (Model: child, View: BuildElement(child)))
            .Where(part => part.View is not null)
            .ToList();
        if (parts.Count == 0)
        {
            return null;
        }
        if (parts.Count == 1)
        {
            return parts[0].View;
        }

        var horizontal = orientation == Orientation.Horizontal;
        var grid = new Grid();
        var slots = new List<(LayoutElement Model, DefinitionBase Definition)>();
        foreach (var (model, view) in parts)
        {
            if (slots.Count > 0)
            {
                var splitter = new GridSplitter
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    ResizeDirection = horizontal ? GridResizeDirection.Columns : GridResizeDirection.Rows,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Focusable = false,
                };
                splitter.DragCompleted += (_, _) => KeepDraggedSizes(slots, horizontal);
                AddToGrid(grid, splitter, new GridLength(5), horizontal);
            }
            var definition = AddToGrid(grid, view!, LengthOf(model, horizontal), horizontal);
            slots.Add((model, definition));
        }
        return grid;
    }

    private static DefinitionBase AddToGrid(Grid grid, UIElement view, GridLength length, bool horizontal)
    {
        DefinitionBase definition;
        if (horizontal)
        {
            var column = new ColumnDefinition { Width = length, MinWidth = 5 };
            grid.ColumnDefinitions.Add(column);
            Grid.SetColumn(view, grid.ColumnDefinitions.Count - 1);
            definition = column;
        }
        else
        {
            var row = new RowDefinition { Height = length, MinHeight = 5 };
            grid.RowDefinitions.Add(row);
            Grid.SetRow(view, grid.RowDefinitions.Count - 1);
            definition = row;
        }
        grid.Children.Add(view);
        return definition;
    }

    private static GridLength LengthOf(LayoutElement element, bool horizontal)
    {
        // A pane collapsed to its title bar takes only the room the bar needs.
        if (element is LayoutAnchorablePane pane && SelectedOf(pane) is LayoutAnchorable { IsAutoHidden: true })
        {
            // An auto-hidden pane stays in its place in this stub and shrinks to its title bar,
            // which a click opens again. AvalonDock instead moves auto-hidden anchorables to a
            // strip of tabs on a side of the manager and slides them out when needed.
            return GridLength.Auto;
        }
        return element is ILayoutPositionable positionable
            ? horizontal ? positionable.DockWidth : positionable.DockHeight
            : new GridLength(1, GridUnitType.Star);
    }

    /// <summary>A splitter drag is kept in the layout, so a saved layout has the sizes the user chose.</summary>
    private static void KeepDraggedSizes(List<(LayoutElement Model, DefinitionBase Definition)> slots, bool horizontal)
    {
        foreach (var (model, definition) in slots)
        {
            if (model is not ILayoutPositionable positionable)
            {
                continue;
            }
            var (actual, was) = definition is ColumnDefinition column
                ? (column.ActualWidth, positionable.DockWidth)
                : (((RowDefinition)definition).ActualHeight, positionable.DockHeight);
            if (was.IsAuto || actual <= 0)
            {
                continue;
            }
            positionable.KeepDockLength(horizontal, new GridLength(actual, was.IsStar ? GridUnitType.Star : GridUnitType.Pixel));
        }
    }

    private UIElement BuildDocumentPane(LayoutDocumentPane pane)
    {
        var tabs = new TabControl { Padding = new Thickness(0) };
        AutomationProperties.SetName(tabs, "Documents");
        foreach (var content in pane.Children)
        {
            var item = new TabItem
            {
                Header = BuildDocumentHeader(content),
                Content = Host(content),
                ToolTip = content.ToolTip,
                Tag = content,
            };
            AutomationProperties.SetName(item, content.Title ?? string.Empty);
            tabs.Items.Add(item);
        }
        BindSelection(pane, tabs);
        return tabs;
    }

    private FrameworkElement BuildDocumentHeader(LayoutContent content)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(DocumentHeaderTemplate is { } template
            ? new ContentPresenter { Content = content, ContentTemplate = template, VerticalAlignment = VerticalAlignment.Center }
            : new TextBlock { Text = content.Title, VerticalAlignment = VerticalAlignment.Center });
        var close = content switch
        {
            LayoutDocument { CanClose: true } document => CreateBarButton("\u00D7", "Close " + content.Title, document.Close),
            LayoutAnchorable { CanHide: true } anchorable => CreateBarButton("\u00D7", "Hide " + content.Title, anchorable.Hide),
            _ => null,
        };
        if (close is not null)
        {
            close.Margin = new Thickness(6, 0, 0, 0);
            header.Children.Add(close);
        }
        header.MouseRightButtonUp += (_, e) =>
        {
            if (content is LayoutAnchorable anchorable)
            {
                OpenAnchorableMenu(anchorable, header, PlacementMode.MousePoint);
                e.Handled = true;
            }
        };
        return header;
    }

    private UIElement BuildAnchorablePane(LayoutAnchorablePane pane)
    {
        var selected = SelectedOf(pane)!;
        var title = new TextBlock
        {
            Text = selected.Title,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var bar = BuildAnchorableBar(() => SelectedOf(pane), title);
        var frame = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        frame.Children.Add(bar);
        if (selected.IsAutoHidden)
        {
            return frame;
        }

        if (pane.Children.Count == 1)
        {
            frame.Children.Add(Host(selected));
            _selectionViews[pane] = () => title.Text = SelectedOf(pane)?.Title;
            return frame;
        }

        var tabs = new TabControl { TabStripPlacement = Dock.Bottom, Padding = new Thickness(0) };
        foreach (var anchorable in pane.Children)
        {
            var tabHeader = new TextBlock { Text = anchorable.Title };
            tabHeader.MouseRightButtonUp += (_, e) =>
            {
                OpenAnchorableMenu(anchorable, tabHeader, PlacementMode.MousePoint);
                e.Handled = true;
            };
            tabs.Items.Add(new TabItem { Header = tabHeader, Content = Host(anchorable), ToolTip = anchorable.ToolTip, Tag = anchorable });
        }
        BindSelection(pane, tabs, title);
        frame.Children.Add(tabs);
        return frame;
    }

    /// <summary>Title bar of a tool pane: title, options menu, and a hide button.</summary>
    private Border BuildAnchorableBar(Func<LayoutAnchorable?> current, TextBlock title)
    {
        var row = new DockPanel { LastChildFill = true };
        var options = CreateBarButton("\u25BE", "Tool pane options", () => { });
        options.Click += (_, _) =>
        {
            if (current() is { } anchorable)
            {
                OpenAnchorableMenu(anchorable, options, PlacementMode.Bottom);
            }
        };
        var hide = CreateBarButton("\u00D7", "Hide tool pane", () => current()?.Hide());
        DockPanel.SetDock(hide, Dock.Right);
        DockPanel.SetDock(options, Dock.Right);
        row.Children.Add(hide);
        row.Children.Add(options);
        row.Children.Add(title);

        var bar = new Border { Padding = new Thickness(4, 2, 2, 2), BorderThickness = new Thickness(0, 0, 0, 1), Child = row };
        bar.SetBinding(Border.BorderBrushProperty, new Binding(nameof(BorderBrush)) { Source = this });
        bar.MouseLeftButtonUp += (_, _) =>
        {
            if (current() is not { } anchorable)
            {
                return;
            }
            // A click on the title bar of a collapsed pane opens it again.
            if (anchorable.IsAutoHidden)
            {
                anchorable.IsAutoHidden = false;
            }
            anchorable.IsActive = true;
        };
        bar.MouseRightButtonUp += (_, e) =>
        {
            if (current() is { } anchorable)
            {
                OpenAnchorableMenu(anchorable, bar, PlacementMode.MousePoint);
                e.Handled = true;
            }
        };
        return bar;
    }

    private static Button CreateBarButton(string glyph, string accessibleName, Action click)
    {
        var button = new Button
        {
            Content = glyph,
            Padding = new Thickness(4, 0, 4, 0),
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Focusable = false,
            ToolTip = accessibleName,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(button, accessibleName);
        button.Click += (_, e) =>
        {
            click();
            e.Handled = true;
        };
        return button;
    }

    private void OpenAnchorableMenu(LayoutAnchorable anchorable, UIElement target, PlacementMode placement)
    {
        if (AnchorableContextMenu is not { } menu)
        {
            return;
        }
        menu.DataContext = new LayoutAnchorableItem(anchorable);
        menu.PlacementTarget = target;
        menu.Placement = placement;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Keeps a pane's tabs and its selected content in step both ways; the title, when given,
    /// shows the selected content's title.
    /// </summary>
    private void BindSelection(LayoutElement pane, TabControl tabs, TextBlock? title = null)
    {
        void ShowSelection()
        {
            var current = SelectedOf(pane);
            if (title is not null)
            {
                title.Text = current?.Title;
            }
            var wasBuilding = _building;
            _building = true;
            tabs.SelectedIndex = current is null ? -1 : pane.ChildElements.ToList().IndexOf(current);
            _building = wasBuilding;
        }
        ShowSelection();
        _selectionViews[pane] = ShowSelection;
        tabs.SelectionChanged += (_, e) =>
        {
            if (!_building && ReferenceEquals(e.OriginalSource, tabs) && tabs.SelectedItem is TabItem { Tag: LayoutContent content })
            {
                content.IsActive = true;
            }
        };
    }

    private static LayoutContent? SelectedOf(LayoutElement pane)
    {
        var contents = pane.ChildElements.OfType<LayoutContent>().ToList();
        return contents.FirstOrDefault(c => c.IsSelected) ?? contents.FirstOrDefault();
    }

    private static LayoutAnchorable? SelectedOf(LayoutAnchorablePane pane)
        => pane.Children.FirstOrDefault(c => c.IsSelected) ?? pane.Children.FirstOrDefault();

    /// <summary>A host for one content's view; using the view makes its content active.</summary>
    private ContentControl Host(LayoutContent content)
    {
        var host = new ContentControl
        {
            Content = content.Content,
            Focusable = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        host.PreviewMouseDown += (_, _) => Activate(content);
        host.PreviewGotKeyboardFocus += (_, _) => Activate(content);
        _contentHosts.Add(host);
        return host;
    }

    private void Activate(LayoutContent content)
    {
        if (!_building && !content.IsActive)
        {
            content.IsActive = true;
        }
    }

    private void SyncFloatingWindows()
    {
        var floating = IsLoaded && _layout is not null ? _layout.Floating.ToList() : [];
        foreach (var (content, window) in _floatingWindows.ToList())
        {
            if (!floating.Contains(content))
            {
                _floatingWindows.Remove(content);
                CloseFloatingWindow(window);
            }
        }
        foreach (var content in floating)
        {
            if (!_floatingWindows.TryGetValue(content, out var window))
            {
                window = CreateFloatingWindow(content);
                _floatingWindows[content] = window;
            }
            window.Title = content.Title ?? string.Empty;
            window.Content = BuildFloatingFrame(content);
            if (!window.IsVisible)
            {
                window.Show();
            }
        }
    }

    private UIElement BuildFloatingFrame(LayoutContent content)
    {
        var frame = new DockPanel();
        if (content is LayoutAnchorable anchorable)
        {
            var bar = BuildAnchorableBar(() => anchorable, new TextBlock { Text = content.Title, VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(bar, Dock.Top);
            frame.Children.Add(bar);
        }
        else
        {
            var dock = CreateBarButton("Dock", "Dock " + content.Title, content.Dock);
            dock.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(dock, Dock.Top);
            frame.Children.Add(dock);
        }
        frame.Children.Add(Host(content));
        return frame;
    }

    private Window CreateFloatingWindow(LayoutContent content)
    {
        var owner = Window.GetWindow(this);
        if (content.FloatingWidth <= 0 || content.FloatingHeight <= 0)
        {
            // First float: the view's current size, placed over the middle of the main window.
            var view = content.Content as FrameworkElement;
            var width = view is { ActualWidth: > 0 } ? view.ActualWidth : 480;
            var height = view is { ActualHeight: > 0 } ? view.ActualHeight + 30 : 360;
            var left = owner is null ? 100 : owner.Left + Math.Max(0, (owner.ActualWidth - width) / 2);
            var top = owner is null ? 100 : owner.Top + Math.Max(0, (owner.ActualHeight - height) / 2);
            content.KeepFloatingBounds(left, top, width, height);
        }

        var window = new Window
        {
            Title = content.Title ?? string.Empty,
            Left = content.FloatingLeft,
            Top = content.FloatingTop,
            Width = content.FloatingWidth,
            Height = content.FloatingHeight,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowInTaskbar = false,
            Background = Background,
            Foreground = Foreground,
        };
        try
        {
            window.Owner = owner;
        }
        catch (InvalidOperationException)
        {
            // The main window is not shown yet; the floating window stands on its own.
        }
        window.LocationChanged += (_, _) => KeepBounds(content, window);
        window.SizeChanged += (_, _) => KeepBounds(content, window);
        window.Activated += (_, _) => Activate(content);
        window.Closing += (_, e) => OnFloatingWindowClosing(content, e);
        window.Closed += (_, _) =>
        {
            if (_floatingWindows.TryGetValue(content, out var mapped) && ReferenceEquals(mapped, window))
            {
                _floatingWindows.Remove(content);
            }
        };
        return window;
    }

    private static void KeepBounds(LayoutContent content, Window window)
    {
        if (window.WindowState == WindowState.Normal && window.ActualWidth > 0)
        {
            content.KeepFloatingBounds(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
        }
    }

    private void OnFloatingWindowClosing(LayoutContent content, CancelEventArgs e)
    {
        if (_closingFloatingWindow || _ownerClosing)
        {
            return;
        }
        // The user closed the window: a document closes, a tool pane hides. The window itself goes
        // when the layout no longer has the content floating.
        e.Cancel = true;
        switch (content)
        {
            case LayoutDocument document:
                document.Close();
                break;
            case LayoutAnchorable anchorable:
                anchorable.Hide();
                break;
        }
    }

    private void CloseFloatingWindow(Window window)
    {
        _closingFloatingWindow = true;
        try
        {
            window.Content = null;
            window.Close();
        }
        finally
        {
            _closingFloatingWindow = false;
        }
    }
}
