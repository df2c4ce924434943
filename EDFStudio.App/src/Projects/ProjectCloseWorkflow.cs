namespace EDFStudio.App.Projects;

/// <summary>Prompts before discarding an unsaved project without letting failed saves close it.</summary>
public static class ProjectCloseWorkflow
{
    /// <summary>Asks how to handle unsaved changes and decides whether the project may close.</summary>
    public static async Task<ProjectCloseOutcome> ConfirmAsync(
        bool isDirty, Func<ProjectCloseChoice> prompt, Func<Task<bool>> saveAsync)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(saveAsync);
        // A clean project closes without showing the prompt.
        if (!isDirty) return ProjectCloseOutcome.Close;
        return prompt() switch
        {
            ProjectCloseChoice.DontSave => ProjectCloseOutcome.Close,
            ProjectCloseChoice.Save => await saveAsync().ConfigureAwait(false) ? ProjectCloseOutcome.Close : ProjectCloseOutcome.KeepOpen,
            _ => ProjectCloseOutcome.KeepOpen
        };
    }
}
