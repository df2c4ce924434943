/*
 * Declares the enumerations shared by the view models. They cover pane load states, amplitude
 * scaling presets and scopes, annotation filter and sort options, channel commands and tree row
 * kinds, long-operation and presentation states, and the pointer interaction tools. Several state
 * enums repeat an Empty, Loading, Resolved, Unavailable, Error pattern, and AmplitudeDeltaKind
 * adds Waiting.
 */
namespace EDFStudio.App.ViewModels;

public enum AmplitudeDeltaKind
{
    Empty,
    Waiting,
    Loading,
    Resolved,
    Unavailable
}

public enum AmplitudeScalePreset
{
    FitVisibleData,
    SymmetricAroundZero,
    PhysicalHeaderRange,
    DefaultAutomatic
}

/// <summary>
/// Scopes widen from one chart to the selected charts, then the visible charts, then charts sharing
/// a physical unit.
/// </summary>
public enum AmplitudeScaleScope
{
    ThisChart,
    SelectedCharts,
    VisibleCharts,
    SamePhysicalUnit
}

public enum AmplitudeWheelZoomMode
{
    Off,
    On
}

public enum AnnotationEventFilter
{
    All,
    Point,
    Duration
}

public enum AnnotationSortField
{
    Onset,
    Duration,
    Text
}

public enum AuxiliaryPaneContentKind
{
    Empty,
    Loading,
    Populated,
    Unavailable,
    Error
}

public enum ChannelAction
{
    ShowAll,
    HideAll,
    InvertVisibility,
    ShowOnly,
    ShowSelected,
    HideSelected,
    ShowOnlySelected,
    SelectAll,
    ClearSelection,
    SelectVisible,
    Pin,
    Unpin,
    MoveUp,
    MoveDown,
    MoveToTop
}

public enum ChannelTreeRowKind
{
    StandaloneChannel,
    Group,
    GroupMember
}

public enum ChannelVisualizationSettingsApplyResult
{
    Applied,
    Unchanged,
    Unavailable
}

/// <summary>
/// Hidden is the resting state, and there is no member for a finished success.
/// </summary>
public enum DocumentLongOperationStateKind
{
    Hidden,
    Running,
    Cancelling,
    Cancelled,
    Failed
}

public enum FrequencyAnalysisKind
{
    Empty,
    Loading,
    Resolved,
    Unavailable,
    Error
}

public enum InstantValueKind
{
    Empty,
    Loading,
    Resolved,
    Unavailable,
    Error
}

public enum InteractionTool
{
    Navigate,
    Point,
    TwoPoint,
    Region
}

public enum PresentationStateKind
{
    Empty,
    Loading,
    Ready,
    Warning,
    Error,
    OpenFailed,
    Cancelled
}
