// Stand-in for Dirkster.AvalonDock's XmlLayoutSerializer and LayoutSerializationCallbackEventArgs.
// Own code written from what EDFStudio.App/src/Workbench/AvalonDockWorkbenchHost.cs calls:
// the constructor over a DockingManager, Serialize(TextWriter), Deserialize(TextReader) and the
// LayoutSerializationCallback event (Model, Content, Cancel). The XML form is this stand-in's own:
// panels, groups and panes with their orientation and dock sizes, contents with their id, title
// and flags, and the hidden and floating lists; views are never written.
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization;

/// <summary>Raised for each content read back, so the caller can give it its view or drop it.</summary>
public class LayoutSerializationCallbackEventArgs : CancelEventArgs
{
    public LayoutSerializationCallbackEventArgs(LayoutContent model, object? previousContent)
    {
        Model = model;
        Content = previousContent;
    }

    /// <summary>The content read back; its <see cref="LayoutContent.ContentId"/> says what it was.</summary>
    public LayoutContent Model { get; }

    /// <summary>The view to show; preset to the view of the same id in the replaced layout, if any.</summary>
    public object? Content { get; set; }
}

/// <summary>Writes a docking manager's layout as XML and reads it back into the manager.</summary>
public class XmlLayoutSerializer
{
    private static readonly GridLengthConverter LengthConverter = new();
    private readonly DockingManager _manager;

    public XmlLayoutSerializer(DockingManager manager)
        => _manager = manager ?? throw new ArgumentNullException(nameof(manager));

    public event EventHandler<LayoutSerializationCallbackEventArgs>? LayoutSerializationCallback;

    public void Serialize(TextWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        var root = _manager.Layout ?? throw new InvalidOperationException("The docking manager has no layout to serialize.");
        var paneIds = new Dictionary<LayoutElement, string>();
        foreach (var element in root.Descendents().OfType<LayoutElement>().Where(e => e is ILayoutPositionable))
        {
            paneIds[element] = "p" + paneIds.Count.ToString(CultureInfo.InvariantCulture);
        }

        var rootElement = new XElement("LayoutRoot");
        if (root.RootPanel is { } panel)
        {
            rootElement.Add(WriteElement(panel, paneIds));
        }
        rootElement.Add(new XElement("Hidden", root.Hidden.Select(c => WriteContent(c, paneIds))));
        rootElement.Add(new XElement("Floating", root.Floating.Select(c => WriteContent(c, paneIds))));
        new XDocument(rootElement).Save(writer);
    }

    /// <summary>
    /// Reads a layout written by <see cref="Serialize"/>, raises <see cref="LayoutSerializationCallback"/>
    /// for each content (cancelled ones are left out) and makes it the manager's layout. Text that is
    /// not such a layout throws, and the manager keeps its layout.
    /// </summary>
    public void Deserialize(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var document = XDocument.Load(reader);
        if (document.Root is not { Name.LocalName: "LayoutRoot" } rootElement)
        {
            throw new InvalidDataException("The layout does not start with a LayoutRoot element.");
        }

        var root = new LayoutRoot();
        var state = new ReadState();
        foreach (var child in rootElement.Elements())
        {
            switch (child.Name.LocalName)
            {
                case "LayoutPanel":
                    root.RootPanel = (LayoutPanel)ReadElement(child, state);
                    break;
                case "Hidden":
                    foreach (var hidden in child.Elements())
                    {
                        root.Hidden.Add(ReadContent(hidden, state) as LayoutAnchorable
                                        ?? throw new InvalidDataException("Only tool panes can be hidden."));
                    }
                    break;
                case "Floating":
                    foreach (var floating in child.Elements())
                    {
                        root.Floating.Add(ReadContent(floating, state));
                    }
                    break;
                default:
                    throw new InvalidDataException($"Unknown layout element '{child.Name.LocalName}'.");
            }
        }
        foreach (var (content, id) in state.PreviousIds)
        {
            if (state.PanesById.TryGetValue(id, out var pane))
            {
                content.PreviousContainer = pane;
            }
        }

        var previousViews = new Dictionary<string, object?>();
        if (_manager.Layout is { } previous)
        {
            foreach (var content in previous.Descendents().OfType<LayoutContent>())
            {
                if (!string.IsNullOrEmpty(content.ContentId))
                {
                    previousViews.TryAdd(content.ContentId, content.Content);
                }
            }
        }
        foreach (var content in root.Descendents().OfType<LayoutContent>().ToList())
        {
            var args = new LayoutSerializationCallbackEventArgs(
                content,
                content.ContentId is { } id && previousViews.TryGetValue(id, out var view) ? view : null);
            LayoutSerializationCallback?.Invoke(this, args);
            if (args.Cancel)
            {
                content.Parent?.RemoveChild(content);
            }
            else
            {
                content.Content = args.Content;
            }
        }
        root.SetActiveContent(state.Active, notify: false);
        _manager.Layout = root;
    }

    private static XElement WriteElement(LayoutElement element, Dictionary<LayoutElement, string> paneIds)
    {
        var written = element switch
        {
            LayoutPanel panel => new XElement("LayoutPanel",
                new XAttribute("Orientation", panel.Orientation),
                panel.Children.Select(c => WriteElement(c, paneIds))),
            LayoutAnchorablePaneGroup group => new XElement("LayoutAnchorablePaneGroup",
                new XAttribute("Orientation", group.Orientation),
                group.Children.Select(c => WriteElement(c, paneIds))),
            LayoutDocumentPane documentPane => new XElement("LayoutDocumentPane",
                documentPane.Children.Select(c => WriteContent(c, paneIds))),
            LayoutAnchorablePane anchorablePane => new XElement("LayoutAnchorablePane",
                anchorablePane.Children.Select(c => WriteContent(c, paneIds))),
            _ => throw new InvalidOperationException($"Cannot serialize a {element.GetType().Name}."),
        };
        var positionable = (ILayoutPositionable)element;
        written.Add(
            new XAttribute("Id", paneIds[element]),
            new XAttribute("DockWidth", LengthConverter.ConvertToInvariantString(positionable.DockWidth)!),
            new XAttribute("DockHeight", LengthConverter.ConvertToInvariantString(positionable.DockHeight)!));
        return written;
    }

    private static XElement WriteContent(LayoutContent content, Dictionary<LayoutElement, string> paneIds)
    {
        var written = new XElement(content is LayoutDocument ? "LayoutDocument" : "LayoutAnchorable");
        written.SetAttributeValue("ContentId", content.ContentId);
        written.SetAttributeValue("Title", content.Title);
        written.SetAttributeValue("ToolTip", content.ToolTip as string);
        written.SetAttributeValue("CanClose", content.CanClose);
        written.SetAttributeValue("CanFloat", content.CanFloat);
        written.SetAttributeValue("IsSelected", content.IsSelected);
        written.SetAttributeValue("IsActive", content.IsActive);
        written.SetAttributeValue("FloatingLeft", content.FloatingLeft);
        written.SetAttributeValue("FloatingTop", content.FloatingTop);
        written.SetAttributeValue("FloatingWidth", content.FloatingWidth);
        written.SetAttributeValue("FloatingHeight", content.FloatingHeight);
        if (content is LayoutAnchorable anchorable)
        {
            written.SetAttributeValue("CanHide", anchorable.CanHide);
            written.SetAttributeValue("CanAutoHide", anchorable.CanAutoHide);
            written.SetAttributeValue("IsAutoHidden", anchorable.IsAutoHidden);
        }
        if (content.PreviousContainer is { } previous && paneIds.TryGetValue(previous, out var previousId))
        {
            written.SetAttributeValue("PreviousContainerId", previousId);
            written.SetAttributeValue("PreviousContainerIndex", content.PreviousContainerIndex);
        }
        return written;
    }

    private static LayoutElement ReadElement(XElement element, ReadState state)
    {
        LayoutElement read;
        switch (element.Name.LocalName)
        {
            case "LayoutPanel":
                var panel = new LayoutPanel { Orientation = ReadOrientation(element) };
                foreach (var child in element.Elements())
                {
                    panel.Children.Add(ReadElement(child, state));
                }
                read = panel;
                break;
            case "LayoutAnchorablePaneGroup":
                var group = new LayoutAnchorablePaneGroup { Orientation = ReadOrientation(element) };
                foreach (var child in element.Elements())
                {
                    group.Children.Add(ReadElement(child, state));
                }
                read = group;
                break;
            case "LayoutDocumentPane":
                var documentPane = new LayoutDocumentPane();
                foreach (var child in element.Elements())
                {
                    documentPane.Children.Add(ReadContent(child, state));
                }
                read = documentPane;
                break;
            case "LayoutAnchorablePane":
                var anchorablePane = new LayoutAnchorablePane();
                foreach (var child in element.Elements())
                {
                    anchorablePane.Children.Add(ReadContent(child, state) as LayoutAnchorable
                                                ?? throw new InvalidDataException("An anchorable pane holds only tool panes."));
                }
                read = anchorablePane;
                break;
            default:
                throw new InvalidDataException($"Unknown layout element '{element.Name.LocalName}'.");
        }

        var positionable = (ILayoutPositionable)read;
        positionable.KeepDockLength(true, ReadLength(element, "DockWidth"));
        positionable.KeepDockLength(false, ReadLength(element, "DockHeight"));
        if ((string?)element.Attribute("Id") is { } id)
        {
            state.PanesById[id] = read;
        }
        return read;
    }

    private static LayoutContent ReadContent(XElement element, ReadState state)
    {
        LayoutContent content = element.Name.LocalName switch
        {
            "LayoutDocument" => new LayoutDocument(),
            "LayoutAnchorable" => new LayoutAnchorable
            {
                CanHide = ReadBool(element, "CanHide", true),
                CanAutoHide = ReadBool(element, "CanAutoHide", true),
                IsAutoHidden = ReadBool(element, "IsAutoHidden", false),
            },
            _ => throw new InvalidDataException($"Unknown layout content '{element.Name.LocalName}'."),
        };
        content.ContentId = (string?)element.Attribute("ContentId");
        content.Title = (string?)element.Attribute("Title");
        content.ToolTip = (string?)element.Attribute("ToolTip");
        content.CanClose = ReadBool(element, "CanClose", true);
        content.CanFloat = ReadBool(element, "CanFloat", true);
        content.IsSelected = ReadBool(element, "IsSelected", false);
        content.KeepFloatingBounds(
            ReadDouble(element, "FloatingLeft"),
            ReadDouble(element, "FloatingTop"),
            ReadDouble(element, "FloatingWidth"),
            ReadDouble(element, "FloatingHeight"));
        if (ReadBool(element, "IsActive", false))
        {
            state.Active = content;
        }
        if ((string?)element.Attribute("PreviousContainerId") is { } previousId)
        {
            content.PreviousContainerIndex = (int?)element.Attribute("PreviousContainerIndex") ?? 0;
            state.PreviousIds.Add((content, previousId));
        }
        return content;
    }

    private static Orientation ReadOrientation(XElement element)
        => Enum.Parse<Orientation>((string?)element.Attribute("Orientation") ?? nameof(Orientation.Horizontal));

    private static GridLength ReadLength(XElement element, string name)
        => (string?)element.Attribute(name) is { } text
            ? (GridLength)LengthConverter.ConvertFromInvariantString(text)!
            : new GridLength(1, GridUnitType.Star);

    private static bool ReadBool(XElement element, string name, bool fallback)
        => (bool?)element.Attribute(name) ?? fallback;

    private static double ReadDouble(XElement element, string name)
        => (double?)element.Attribute(name) ?? 0;

    /// <summary>What reading gathers beyond the tree: panes by id, the links to them, the active content.</summary>
    private sealed class ReadState
    {
        public Dictionary<string, LayoutElement> PanesById { get; } = [];

        public List<(LayoutContent Content, string Id)> PreviousIds { get; } = [];

        public LayoutContent? Active { get; set; }
    }
}
