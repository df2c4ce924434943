/*
 * Checks that FrequencyAnalysisRunner analyses whatever region the document holds when
 * rescheduled. A run still pending when the region is redrawn is superseded, so the state ends
 * Resolved with the newer bounds. A repeat call settles at once, and a null document clears the
 * state.
 */
using EDFStudio.App.Controls;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Analysis;
using EDFStudio.Core.Measurements;
using EDFStudio.Tests.App.ViewModels;
using Xunit;

namespace EDFStudio.Tests.App.Controls;

/// <summary>The frequency pane's analysis follows the selected region.</summary>
public sealed class FrequencyAnalysisRunnerTests
{
    [Fact]
    public async Task Reschedule_AnalysesTheCurrentRegion_DroppingTheRunItReplaced()
    {
        using var recording = await Recordings.OpenFileAsync();
        var document = recording.Document;
        var router = new MeasurementGestureRouter();
        var runner = new FrequencyAnalysisRunner(new FrequencyAnalysisService(recording.Readers));
        document.State.Measurements.ActivateTool(MeasurementTool.Region);
        document.State.Channels.SetActiveChannel(0);
        router.BeginRegion(document, 0);
        router.CompleteRegion(document, 1);

        // Started over the 0–1 s region, which is then redrawn before this task is awaited, so
        // both runs are in flight together.
        var first = runner.RescheduleAsync(document);
        Assert.Equal(FrequencyAnalysisKind.Loading, runner.State.Kind);
        router.BeginRegion(document, 0.5);
        router.CompleteRegion(document, 3.5);
        await Task.WhenAll(first, runner.RescheduleAsync(document));

        Assert.Equal((FrequencyAnalysisKind.Resolved, 0.5, 3.5), (runner.State.Kind, runner.State.RegionStartSeconds, runner.State.RegionEndSeconds));
        Assert.InRange(runner.State.Dominant.FrequencyHz, 9, 11);
        // Nothing changed since the last run, so the returned task is already complete.
        Assert.True(runner.RescheduleAsync(document).IsCompleted);
        Assert.Equal(FrequencyAnalysisKind.Resolved, runner.State.Kind);
        await runner.RescheduleAsync(null);
        Assert.Equal(FrequencyAnalysisKind.Empty, runner.State.Kind);
    }
}
