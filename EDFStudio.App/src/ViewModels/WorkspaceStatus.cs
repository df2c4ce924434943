namespace EDFStudio.App.ViewModels;

/// <summary>
/// A status line message that a pane reports for the workbench status bar, with its severity.
/// </summary>
public sealed record WorkspaceStatus(string Message, StatusKind Kind)
{
    public static WorkspaceStatus Info(string message) => new(message, StatusKind.Normal);

    public static WorkspaceStatus Warning(string message) => new(message, StatusKind.Warning);
}
