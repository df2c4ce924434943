namespace EDFStudio.App.Services;

/// <summary>
/// The saved channel tree of one recording, keyed by <see cref="ChannelLayoutSession.RecordingKey"/>.
/// </summary>
public sealed record ChannelLayoutRecord(string Key, ChannelLayoutNodeRecord[]? Nodes);

/// <summary>A top-level row: <c>group</c> (with an optional name) or <c>channel</c>.</summary>
public sealed record ChannelLayoutNodeRecord(
    string Kind,
    string? Name,
    bool IsCopy,
    bool IsPinned,
    bool IsSelected,
    ChannelLayoutScaleRecord? Scale,
    ChannelLayoutChannelRecord[]? Channels);

/// <summary>One channel instance, found again by its channel key.</summary>
public sealed record ChannelLayoutChannelRecord(
    string ChannelKey,
    bool IsCanonical,
    bool IsVisible,
    bool IsSelected,
    ChannelLayoutStyleRecord? Style);

/// <summary>A manual amplitude scale; automatic scales are stored as no record.</summary>
public sealed record ChannelLayoutScaleRecord(string Mode, double? Minimum, double? Maximum);

/// <summary>A non-default visualization style; the default style is stored as no record.</summary>
public sealed record ChannelLayoutStyleRecord(
    string DisplayType,
    bool UsesDefaultColor,
    byte Red,
    byte Green,
    byte Blue,
    double LineWidth,
    double PointSize);
