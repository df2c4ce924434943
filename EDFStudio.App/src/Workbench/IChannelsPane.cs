using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Workbench;

/// <summary>
/// The Channels pane: reports selection changes and status, and selects the channel picked in
/// the waveform.
/// </summary>
public interface IChannelsPane : IActiveDocumentPane
{
    event EventHandler? ChannelSelectionChanged;

    event EventHandler<WorkspaceStatus>? StatusReported;

    bool SelectPresentationFromWaveform(
        RecordingDocumentId documentId,
        int channelIndex,
        PresentationItemId? rowId,
        PresentationItemId? memberId);
}
