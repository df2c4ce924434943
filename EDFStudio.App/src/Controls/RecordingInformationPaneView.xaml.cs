/*
 * Shows metadata for the current recording in a grid and keeps plain-text summaries ready for the
 * context-menu copy commands. ShowDocument stores the document, switches between the empty text
 * and the info content, builds the recording summary, and then calls RefreshInspector.
 * RefreshInspector asks the channel table controller for an inspection of its session, rebinds the
 * grid, and sets or clears the channel summary. The two click handlers copy whichever summaries
 * are cached, so the text they copy is only as current as the last ShowDocument or
 * RefreshInspector call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EDFStudio.App.Services;
using EDFStudio.App.ViewModels;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Controls;

/// <summary>
/// Inspector pane: read-only table of recording and channel metadata.
/// </summary>
public partial class RecordingInformationPaneView : UserControl, IRecordingInformationPane
{
    private readonly ChannelTableController _channelTable;
    private readonly IClipboardService _clipboard;
    private RecordingDocument? _document;
    /// <summary>
    /// An empty string marks that there is nothing to copy, and the click handlers check for this.
    /// </summary>
    private string _recordingSummary = string.Empty;
    private string _channelSummary = string.Empty;

    /// <summary>
    /// Uses the WPF clipboard service by default; the second constructor lets a caller supply a
    /// different clipboard service.
    /// </summary>
    public RecordingInformationPaneView(ChannelTableController channelTable)
        : this(channelTable, new WpfClipboardService())
    {
    }

    public RecordingInformationPaneView(ChannelTableController channelTable, IClipboardService clipboard)
    {
        _channelTable = channelTable ?? throw new ArgumentNullException(nameof(channelTable));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        // The argument checks run first, so a null argument throws before the XAML is loaded.
        InitializeComponent();
    }

    public WorkbenchToolPane Pane => WorkbenchToolPane.RecordingInformation;

    public WorkbenchDockZone Zone => Pane.Placement.Zone;

    public FrameworkElement View => this;

    public void ShowDocument(RecordingDocument? document)
    {
        _document = document;
        // A null document returns the pane to its empty state and clears both summaries, so
        // neither copy handler does anything.
        if (document is null)
        {
            EmptyText.Visibility = Visibility.Visible;
            InfoContent.Visibility = Visibility.Collapsed;
            MetadataGrid.ItemsSource = null;
            CopyRecordingMenuItem.IsEnabled = false;
            CopyChannelMenuItem.IsEnabled = false;
            _recordingSummary = string.Empty;
            _channelSummary = string.Empty;
            return;
        }

        EmptyText.Visibility = Visibility.Collapsed;
        InfoContent.Visibility = Visibility.Visible;
        // The channel copy item is left alone here because RefreshInspector enables or disables
        // it.
        CopyRecordingMenuItem.IsEnabled = true;

        var recordingGroups = RecordingMetadataPresenter.Build(document.Recording, document.Channels.Count);
        // The recording summary is built once per document, while RefreshInspector rebuilds only
        // the channel part.
        _recordingSummary = RecordingMetadataPresenter.BuildSummary(recordingGroups);
        RefreshInspector();
    }

    /// <summary>
    /// Rebinds the metadata rows from the controller's current channel inspection (e.g. after selection change).
    /// </summary>
    public void RefreshInspector()
    {
        // Without a document the grid is left as it is, since ShowDocument(null) has already
        // cleared it.
        if (_document is null)
        {
            _channelSummary = string.Empty;
            return;
        }

        var channelInspection = _channelTable.GetMetadataInspection(_channelTable.Session);
        MetadataGrid.ItemsSource = RecordingInformationPresenter.Build(
            _document.Recording,
            _document.Channels.Count,
            channelInspection);
        // Channel text and copying are available only for a Single inspection; any other kind
        // clears the summary and disables the menu item.
        if (channelInspection.Kind == ChannelInspectionKind.Single)
        {
            var groups = ChannelMetadataPresenter.Build(channelInspection);
            _channelSummary = ChannelMetadataPresenter.BuildSummary(channelInspection.Header, groups);
            CopyChannelMenuItem.IsEnabled = true;
        }
        else
        {
            _channelSummary = string.Empty;
            CopyChannelMenuItem.IsEnabled = false;
        }
    }

    private void CopyRecording_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_recordingSummary))
        {
            _clipboard.TrySetText(_recordingSummary);
        }
    }

    private void CopyChannel_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_channelSummary))
        {
            _clipboard.TrySetText(_channelSummary);
        }
    }
}
