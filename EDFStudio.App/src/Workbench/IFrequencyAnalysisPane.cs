/*
 * Adds to the active-document pane a refresh call, a waveform theme, and events that report
 * workspace status and request a frequency-analysis export.
 */
using System.Windows;

using EDFStudio.App.Export;
using EDFStudio.App.ViewModels;
using EDFStudio.Rendering;

namespace EDFStudio.App.Workbench;

public interface IFrequencyAnalysisPane : IActiveDocumentPane
{
    void Refresh();

    void ApplyTheme(WaveformTheme theme);

    event EventHandler<WorkspaceStatus>? StatusReported;

    event EventHandler<FrequencyAnalysisExportRequest>? ExportRequested;
}
