namespace EDFStudio.App.ViewModels;

/// <summary>Palette text for one interaction tool, built by <see cref="InteractionToolPresenter"/>.</summary>
public sealed record InteractionToolPresentation(
    InteractionTool Tool,
    string Title,
    string Description,
    string GestureHint,
    string Shortcut,
    bool IsAvailable);
