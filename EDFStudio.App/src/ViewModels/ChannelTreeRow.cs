using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// One row of the Channels pane's tree grid: a standalone channel, a composite group, or a
/// group member. Visibility goes through the callbacks the projection supplies, so the row always
/// shows and writes the presentation state.
/// </summary>
public sealed class ChannelTreeRow
{
    private readonly Func<bool?> _getVisibility;
    private readonly Action<bool> _setVisibility;
    private readonly Action<string>? _rename;

    public ChannelTreeRow(
        PresentationItemId id,
        ChannelTreeRowKind kind,
        ChannelRow? source,
        string label,
        string unit,
        int depth,
        bool isCopy,
        bool isExpanded,
        bool isActive,
        bool isPinned,
        Func<bool?> getVisibility,
        Action<bool> setVisibility,
        ChannelVisualizationStyle style,
        Action<string>? rename)
    {
        Id = id;
        Kind = kind;
        Source = source;
        Label = label ?? string.Empty;
        Unit = unit ?? string.Empty;
        Depth = depth;
        IsCopy = isCopy;
        IsExpanded = isExpanded;
        IsActive = isActive;
        IsPinned = isPinned;
        _getVisibility = getVisibility ?? throw new ArgumentNullException(nameof(getVisibility));
        _setVisibility = setVisibility ?? throw new ArgumentNullException(nameof(setVisibility));
        VisualizationStyle = style;
        _rename = rename;
    }

    public PresentationItemId Id { get; }

    public ChannelTreeRowKind Kind { get; }

    /// <summary>The channel behind a channel row; null for a group row.</summary>
    public ChannelRow? Source { get; }

    public int? SourceIndex => Source?.Index;

    public string Label { get; }

    public string Unit { get; }

    public int Depth { get; }

    /// <summary>True for a duplicate (non-canonical) presentation of a channel.</summary>
    public bool IsCopy { get; }

    public bool IsExpanded { get; }

    public bool IsActive { get; }

    public bool IsPinned { get; }

    public bool IsGroup => Kind == ChannelTreeRowKind.Group;

    /// <summary>True when shown; a group reads null when its members are mixed.</summary>
    public bool? IsVisible
    {
        get => _getVisibility();
        set => _setVisibility(value == true);
    }

    /// <summary>Only ordinary channel rows take a visualization style; groups and annotations do not.</summary>
    public bool IsStyleable => !IsGroup && Source is { IsAnnotation: false };

    public ChannelVisualizationStyle VisualizationStyle { get; private set; }

    public void ApplyVisualizationStyle(ChannelVisualizationStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        VisualizationStyle = style;
    }

    /// <summary>Renames a group row; rows without a rename callback ignore it.</summary>
    public void Rename(string name) => _rename?.Invoke(name);
}
