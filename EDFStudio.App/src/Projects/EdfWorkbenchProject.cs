using System.Text.Json;
using System.Text.Json.Serialization;

namespace EDFStudio.App.Projects;

/// <summary>
/// A saved workbench project: its id and the recordings of its workspace with their presentation.
/// Every level keeps the fields this version does not know in <c>Extensions</c>, so a project
/// written by a newer compatible version survives being saved here.
/// </summary>
public sealed class EdfWorkbenchProject
{
    public string ProjectId { get; init; } = string.Empty;

    public ProjectWorkspace Workspace { get; init; } = new();

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}

public sealed class ProjectWorkspace
{
    public string? ActiveRecordingId { get; init; }

    public IReadOnlyList<ProjectRecording> Recordings { get; init; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}

public sealed class ProjectRecording
{
    public string Id { get; init; } = string.Empty;

    public ProjectRecordingReference? Source { get; init; }

    public ProjectRecordingPresentation? Presentation { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}

/// <summary>
/// Where a recording was (relative to the project file, and as an absolute fallback) and what it
/// was, so a moved file can be found again and a different file is never taken for it.
/// </summary>
public sealed class ProjectRecordingReference
{
    public string ReferenceId { get; init; } = string.Empty;

    public string RelativePath { get; init; } = string.Empty;

    public string? AbsolutePathFallback { get; init; }

    public ProjectRecordingIdentity? Identity { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}

/// <summary>The content fingerprint, header-structure fingerprint and size of a recording file.</summary>
public sealed class ProjectRecordingIdentity
{
    public string Algorithm { get; init; } = string.Empty;

    public string Fingerprint { get; init; } = string.Empty;

    public string StructureFingerprint { get; init; } = string.Empty;

    public long FileLength { get; init; }
}

public sealed class ProjectRecordingPresentation
{
    public ProjectNavigationPresentation? Navigation { get; init; }

    public string? ActiveRowId { get; init; }

    public string? ActiveMemberId { get; init; }

    public IReadOnlyList<ProjectPresentationNode> Nodes { get; init; } = [];
}

public sealed class ProjectNavigationPresentation
{
    public double? WindowStartSeconds { get; init; }

    public double? WindowDurationSeconds { get; init; }

    public double? CursorSeconds { get; init; }

    public double? SelectionStartSeconds { get; init; }

    public double? SelectionEndSeconds { get; init; }
}

/// <summary>A top-level row of the channel tree: a <c>group</c> or a <c>channel</c>.</summary>
public sealed class ProjectPresentationNode
{
    public string? Id { get; init; }

    public string Kind { get; init; } = "channel";

    public string? DisplayName { get; init; }

    public bool IsCopy { get; init; }

    public bool IsPinned { get; init; }

    public bool IsSelected { get; init; }

    public ProjectAmplitudeScale? Scale { get; init; }

    public IReadOnlyList<ProjectPresentationChannel> Channels { get; init; } = [];
}

/// <summary><c>manual</c> with a range, or <c>automatic</c>.</summary>
public sealed class ProjectAmplitudeScale
{
    public string Mode { get; init; } = "automatic";

    public double? Minimum { get; init; }

    public double? Maximum { get; init; }
}

public sealed class ProjectPresentationChannel
{
    public string? Id { get; init; }

    /// <summary>The channel key of <see cref="Services.ChannelLayoutSession.ChannelKeys"/>.</summary>
    public string SourceChannelId { get; init; } = string.Empty;

    public int SourceChannelIndex { get; init; }

    public bool IsCanonical { get; init; }

    public bool IsVisible { get; init; }

    public bool IsSelected { get; init; }

    public ProjectChannelStyle? Style { get; init; }
}

public sealed class ProjectChannelStyle
{
    public string DisplayType { get; init; } = string.Empty;

    public bool UsesDefaultColor { get; init; }

    public byte Red { get; init; }

    public byte Green { get; init; }

    public byte Blue { get; init; }

    public double LineWidth { get; init; }

    public double PointSize { get; init; }
}
