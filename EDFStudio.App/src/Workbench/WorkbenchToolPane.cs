namespace EDFStudio.App.Workbench;

/// <summary>
/// The workbench's known tool panes, each with its item id, default title and default place:
/// Channels and Recording Information stack on the right; Measurements, Frequency Analysis and
/// Annotations share the bottom row.
/// </summary>
public sealed class WorkbenchToolPane
{
    private WorkbenchToolPane(string name, string defaultTitle, WorkbenchPanePlacement placement)
    {
        ItemId = WorkbenchItemId.ForToolPane(name);
        DefaultTitle = defaultTitle;
        Placement = placement;
    }

    public static WorkbenchToolPane Channels { get; } =
        new("channels", "Channels", new WorkbenchPanePlacement(WorkbenchDockZone.Right, 0, 2));

    public static WorkbenchToolPane RecordingInformation { get; } =
        new("recording-information", "Recording Information", new WorkbenchPanePlacement(WorkbenchDockZone.Right, 1, 1));

    public static WorkbenchToolPane Measurements { get; } =
        new("measurements", "Measurements", new WorkbenchPanePlacement(WorkbenchDockZone.Bottom, 0, 1));

    public static WorkbenchToolPane FrequencyAnalysis { get; } =
        new("frequency-analysis", "Frequency Analysis", new WorkbenchPanePlacement(WorkbenchDockZone.Bottom, 1, 1));

    public static WorkbenchToolPane Annotations { get; } =
        new("annotations", "Annotations", new WorkbenchPanePlacement(WorkbenchDockZone.Bottom, 2, 1));

    /// <summary>Every known tool pane; the set focus mode hides.</summary>
    public static IReadOnlyList<WorkbenchToolPane> All { get; } =
        [Channels, RecordingInformation, Measurements, FrequencyAnalysis, Annotations];

    public WorkbenchItemId ItemId { get; }

    public string DefaultTitle { get; }

    public WorkbenchPanePlacement Placement { get; }

    public override string ToString() => DefaultTitle;
}
