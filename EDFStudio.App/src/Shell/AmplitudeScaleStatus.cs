using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.Shell;

/// <summary>
/// The status bar's "Y scale" text: the active chart of the active recording with its scale state
/// and the range it draws now (from the view's amplitude-scale context).
/// </summary>
public static class AmplitudeScaleStatus
{
    public static string For(RecordingDocument? document, AmplitudeScaleDialogContext? context)
    {
        if (document is null || context is null)
            return AmplitudeScaleStatusFormatter.Empty;
        var presentations = document.State.Presentations;
        // The scale belongs to the top-level row, so a channel inside a group reports its group's
        // chart. A row the view has no effective range for shows the empty text.
        if (presentations.ActiveRowId is not { } active
            || presentations.GetTopLevelId(active) is not { } top
            || !context.EffectiveRanges.TryGetValue(top, out var range))
            return AmplitudeScaleStatusFormatter.Empty;

        var snapshot = presentations.CaptureSnapshot();
        // A group contributes its children and a lone channel is a one-item list. Any other item
        // has no channels and falls through to the empty text below.
        var (name, isGroup, channels) = snapshot.Items.FirstOrDefault(item => item.Id == top) switch
        {
            ChannelPresentationGroup group => (group.DisplayName, true, group.Children),
            ChannelPresentationChannel channel => (document.Channels[channel.SourceChannelIndex].Label, false, (IReadOnlyList<ChannelPresentationChannel>)[channel]),
            _ => (string.Empty, false, [])
        };
        if (channels.Count == 0)
            return AmplitudeScaleStatusFormatter.Empty;

        return AmplitudeScaleStatusFormatter.Format(ChartCalibrationPresenter.ForActiveChart(
            name,
            snapshot.GetScaleSetting(top),
            isGroup,
            range,
            channels.Select(channel => document.Channels[channel.SourceChannelIndex].PhysicalDimension)));
    }
}
