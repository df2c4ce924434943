namespace EDFStudio.App.ViewModels;

/// <summary>Visibility flags of an auxiliary pane, built by <see cref="AuxiliaryPanePresentationPolicy"/>.</summary>
public sealed record AuxiliaryPanePresentation(
    AuxiliaryPaneContentKind Kind,
    bool HasInspectableContent,
    bool ShowsEmptyState,
    bool ShowsInspectionList,
    bool ShowsCopyCommand,
    bool ShowsProgress)
{
    /// <summary>The pane's content is shown whenever its empty state is not.</summary>
    public bool ShowPrimaryContent => !ShowsEmptyState;
}
