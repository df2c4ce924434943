using EDFStudio.App.ViewModels;
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.Workbench;

/// <summary>
/// The waveform view of one open recording document: what the command model, the tool-pane
/// controller, the active-document context and the theme surface ask of it.
/// </summary>
public interface IRecordingDocumentView
{
    RecordingDocument Document { get; }

    InteractionTool CurrentTool { get; }

    event EventHandler? InteractionToolChanged;

    void ActivateInteractionTool(InteractionTool tool);

    bool CanAdjustAmplitudeScale { get; }

    bool CanFitAllVisibleAmplitudeScales { get; }

    /// <summary>Raised when what the amplitude commands would act on changes.</summary>
    event EventHandler? AmplitudeScaleContextChanged;

    ScaleUpdateResult ExecuteAmplitudeScale(VerticalAmplitudeScaleCommand command);

    ScaleUpdateResult FitAllVisibleAmplitudeScales();

    /// <summary>True while a completed region selection exists for the region commands.</summary>
    bool CanUseCompletedRegion { get; }

    void ZoomToCompletedRegion();

    void AddAnnotationForCompletedRegion();

    void ExportCompletedRegion();

    void ClearCompletedRegion();

    /// <summary>Raised when the view's measurement points or region change.</summary>
    event EventHandler? MeasurementSnapshotChanged;

    /// <summary>Raised when a channel is picked in the waveform, for the Channels pane to select.</summary>
    event EventHandler<DocumentChannelActivationEventArgs>? ChannelActivationRequested;

    /// <summary>Shows the channel selected in the Channels pane as the active channel.</summary>
    void SyncActiveChannelPresentation();

    void ApplyTheme(WaveformTheme theme);
}
