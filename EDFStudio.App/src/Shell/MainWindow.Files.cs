/*
 * Recordings open one at a time in the order given. Each success refreshes the restored documents
 * and reports in the status bar. Each failure gets its own closable tab and an error status. The
 * project commands call the project service and pass callbacks that show dialogs: the save path,
 * the close confirmation and the backup question. Each project command ends in ShowProjectResult,
 * which also refreshes command state. The commands that can change the open recordings also call
 * RefreshRestoredDocuments. A pending crash recovery is restored, discarded or postponed according
 * to the user's choice.
 */
using System.Windows;
using System.Windows.Controls;
using EDFStudio.App.Controls;
using EDFStudio.App.Projects;
using EDFStudio.App.ViewModels;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Workspace;
using Microsoft.Win32;

namespace EDFStudio.App.Shell;

/// <summary>
/// The window's file work: opening recordings (from the dialog, the command line or a later
/// start), the tab that shows why one did not open, the project commands and the crash-recovery
/// prompt.
/// </summary>
public partial class MainWindow
{
    private const string RecordingFilter = "EDF, EDF+ and BDF recordings (*.edf;*.bdf)|*.edf;*.bdf|All files (*.*)|*.*";
    /// <summary>
    /// This is built from the store's extension, so the filter lists the files the project store
    /// uses.
    /// </summary>
    private static readonly string ProjectFilter = $"EDF Workbench projects (*{FileProjectStore.Extension})|*{FileProjectStore.Extension}";

    private async Task OpenRecordingsFromDialogAsync()
    {
        var dialog = new OpenFileDialog { Title = "Open recording", Filter = RecordingFilter, Multiselect = true };
        if (dialog.ShowDialog(this) == true)
            await OpenRecordingsAsync(dialog.FileNames);
    }

    private async Task OpenRecordingsAsync(IEnumerable<string> paths)
    {
        // Each open is awaited before the next one starts, and a failure does not stop the
        // remaining paths. A result with neither a document nor a failure shows nothing.
        foreach (var path in paths)
        {
            var result = await _opener.OpenAsync(path);
            if (result.Document is { } document)
            {
                // The saved channel layout was applied after the view was made.
                RefreshRestoredDocuments();
                ShowStatus(WorkspaceStatus.Info($"Opened {document.DisplayName}."));
            }
            else if (result.Failure is { } failure)
            {
                ShowOpenFailure(failure);
            }
        }
    }

    /// <summary>A recording that did not open gets a tab of its own saying why and what to try.</summary>
    private void ShowOpenFailure(DocumentPresentation failure)
    {
        var content = new StackPanel { Margin = new Thickness(24), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        content.Children.Add(new TextBlock { Text = failure.Title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = failure.Message, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(failure.Recovery))
            content.Children.Add(new TextBlock { Text = failure.Recovery, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(failure.TechnicalDetail))
        {
            content.Children.Add(new Expander
            {
                Header = "Technical details",
                Margin = new Thickness(0, 12, 0, 0),
                Content = new TextBox { Text = failure.TechnicalDetail, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0) },
            });
        }

        var view = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // A new document id is used every time, so each failure gets a separate tab even for the
        // same file. A missing file name falls back to "Recording".
        _host.OpenContent(
            WorkbenchItemId.ForDocument(RecordingDocumentId.Create()),
            failure.FileName ?? "Recording",
            view,
            canClose: true,
            failure.Title);
        ShowStatus(new WorkspaceStatus($"{failure.Title}: {failure.Message}", StatusKind.Error));
    }

    private async Task OpenProjectAsync()
    {
        var dialog = new OpenFileDialog { Title = "Open project", Filter = ProjectFilter };
        // The close confirmation is asked only after a file is chosen, and cancelling either step
        // ends the command.
        if (dialog.ShowDialog(this) != true || !await ConfirmProjectCloseAsync())
            return;
        // The service calls this when the project cannot be read. The answer decides whether the
        // last valid backup is opened instead.
        var result = await _projects.OpenAsync(
            dialog.FileName,
            reason => Ask(this, $"{reason}\n\nOpen the last valid backup of this project instead?"));
        // The restored documents are refreshed whatever the result was.
        RefreshRestoredDocuments();
        ShowProjectResult(result);
    }

    private async Task SaveProjectAsync(bool saveAs)
    {
        // The service calls ChooseProjectSavePath only when it needs a path, so a plain save of a
        // known file may ask nothing.
        var result = saveAs
            ? await _projects.SaveAsAsync(ChooseProjectSavePath)
            : await _projects.SaveAsync(ChooseProjectSavePath);
        ShowProjectResult(result);
    }

    /// <summary>
    /// Asks where to save the project; with a reason (the file changed elsewhere) it first asks
    /// whether to save under another name. Null when the user declines.
    /// </summary>
    private string? ChooseProjectSavePath(string? reason)
    {
        // When the user declines to save under another name, the method returns null without
        // opening the save dialog.
        if (reason is not null && !Ask(this, $"{reason}\n\nSave the project under another name?"))
            return null;
        var dialog = new SaveFileDialog
        {
            Title = "Save project as",
            Filter = ProjectFilter,
            DefaultExt = FileProjectStore.Extension,
            AddExtension = true,
            OverwritePrompt = true,
            FileName = _projects.Session.CurrentPath is { } current ? System.IO.Path.GetFileName(current) : "Untitled" + FileProjectStore.Extension,
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private async Task<bool> ConfirmProjectCloseAsync() =>
        await _projects.ConfirmCloseAsync(
            () =>
            {
                // Closing the dialog without a choice counts as Cancel.
                var dialog = new ProjectCloseDialog { Owner = this };
                dialog.ShowDialog();
                return dialog.Choice ?? ProjectCloseChoice.Cancel;
            },
            ChooseProjectSavePath);

    private async Task LocateMissingRecordingAsync()
    {
        var dialog = new OpenFileDialog { Title = "Locate missing recording", Filter = RecordingFilter };
        if (dialog.ShowDialog(this) != true)
            return;
        // Here the result is shown before the refresh, whereas opening a project refreshes first.
        ShowProjectResult(await _projects.LocateMissingRecordingAsync(dialog.FileName));
        RefreshRestoredDocuments();
    }

    private async Task LocateMissingRecordingsInFolderAsync()
    {
        var dialog = new OpenFolderDialog { Title = "Locate missing recordings in folder" };
        if (dialog.ShowDialog(this) != true)
            return;
        ShowProjectResult(await _projects.LocateMissingRecordingsInFolderAsync(dialog.FolderName));
        RefreshRestoredDocuments();
    }

    private void ShowProjectResult(ProjectCommandResult result)
    {
        // The command state is refreshed because project results change availability, for example
        // of the locate commands.
        ShowStatus(result.Success ? WorkspaceStatus.Info(result.Message) : WorkspaceStatus.Warning(result.Message));
        RefreshCommandState();
    }

    /// <summary>A run that ended with unsaved project work left a copy; the user decides what happens to it.</summary>
    private async Task OfferRecoveryAsync()
    {
        // The method returns without a dialog when there is no pending recovery copy.
        if (_projects.ReadPendingRecovery() is not { } pending)
            return;
        var dialog = new ProjectRecoveryDialog { Owner = this };
        dialog.ShowDialog();
        switch (dialog.Choice)
        {
            case ProjectRecoveryChoice.Restore:
                var result = await _projects.RecoverAsync(pending);
                RefreshRestoredDocuments();
                ShowProjectResult(result);
                break;
            case ProjectRecoveryChoice.Discard:
                _projects.DiscardRecovery();
                break;
            // Any other choice, including closing the dialog without choosing, postpones the
            // recovery.
            default:
                _projects.PostponeRecovery();
                break;
        }
    }
}
