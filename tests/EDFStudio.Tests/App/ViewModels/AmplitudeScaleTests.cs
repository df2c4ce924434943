/*
 * Tests of the amplitude scale features against an in-memory recording. A dialog workflow resolves
 * a scope of charts to one target, and manual, preset or automatic ranges it applies are read back
 * from the document's presentation state. The channel table's scale editor follows the active
 * channel and its coupling. A wheel-zoom session's mode, together with the Control key, decides
 * whether the wheel scales amplitude.
 */
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;
using Xunit;

namespace EDFStudio.Tests.App.ViewModels;

/// <summary>The amplitude scale dialog workflow, the active channel's scale editor, and wheel zoom.</summary>
public sealed class AmplitudeScaleTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts from a fresh document and no
    /// state carries over between them.
    /// </summary>
    private readonly RecordingDocument _document = Recordings.InMemory();

    /// <summary>
    /// Turns a source channel index into its canonical presentation item id, the key that dialog
    /// contexts and scale settings use.
    /// </summary>
    private PresentationItemId Row(int channel) => _document.State.Presentations.GetCanonicalItemId(channel);

    /// <summary>
    /// Throws rather than returning a fallback, so bad bounds in a test fail at once instead of
    /// comparing against some default range.
    /// </summary>
    private static AmplitudeRange Range(double minimum, double maximum) =>
        AmplitudeRange.TryCreate(minimum, maximum, out var range) ? range : throw new ArgumentException("range");

    [Fact]
    public void Dialog_ResolvesItsScope_AppliesManualRangesAndPresets_AndRefusesMixedUnits()
    {
        // The first dictionary gives each row its automatic range: row 0 spans -30..50 and row 1
        // spans -10..80.
        var context = new AmplitudeScaleDialogContext(
            new Dictionary<PresentationItemId, AmplitudeRange> { [Row(0)] = Range(-30, 50), [Row(1)] = Range(-10, 80) },
            new Dictionary<PresentationItemId, AmplitudeRange>());
        var workflow = new AmplitudeScaleDialogWorkflow(_document, context);
        // No source is active yet, so "this chart" has nothing to point at and the scope is
        // invalid.
        Assert.False(workflow.Resolve(AmplitudeScaleScope.ThisChart).IsValid);
        _document.State.Presentations.ActivateSource(0);

        var chart = workflow.Resolve(AmplitudeScaleScope.ThisChart);
        var sameUnit = workflow.Resolve(AmplitudeScaleScope.SamePhysicalUnit);
        var visible = workflow.Resolve(AmplitudeScaleScope.VisibleCharts);

        Assert.Equal(("EEG Fp1", "uV", Range(-30, 50), true), (chart.Label, chart.Unit, chart.AutomaticRange, chart.AllAutomatic));
        // The same-unit scope joins both rows: the minimum of -30 and -10 is -30, and the maximum
        // of 50 and 80 is 80.
        Assert.Equal(("2 charts", Range(-30, 80)), (sameUnit.Label, sameUnit.AutomaticRange));
        // The visible charts include a channel in a different unit, so the dialog refuses that
        // scope.
        Assert.StartsWith("The chosen scope contains different physical units.", visible.Error);

        // Applying to the same-unit scope writes the range to row 1 as well, not only to the
        // active row 0.
        Assert.True(workflow.ApplyManual(sameUnit, -200, 200).Changed);
        Assert.Equal(Range(-200, 200), _document.State.Presentations.GetScaleSetting(Row(1)).ManualRange);
        Assert.False(workflow.Resolve(AmplitudeScaleScope.SamePhysicalUnit).AllAutomatic);
        // A zero-width range such as 5..5 is refused.
        Assert.False(workflow.ApplyManual(chart, 5, 5).Success);

        // Symmetric around zero takes the larger magnitude of -30..50, so the result is -50..50.
        Assert.True(workflow.TryPreset(chart, AmplitudeScalePreset.SymmetricAroundZero, out var symmetric, out var automatic, out _));
        Assert.Equal((Range(-50, 50), false), (symmetric, automatic));
        Assert.True(workflow.TryPreset(chart, AmplitudeScalePreset.PhysicalHeaderRange, out var header, out _, out _));
        Assert.Equal(Range(-500, 500), header);
        Assert.True(workflow.TryPreset(chart, AmplitudeScalePreset.FitVisibleData, out _, out var fits, out _));
        Assert.True(fits);
        // A preset on an invalid scope fails with the same error text the scope already carries.
        Assert.False(workflow.TryPreset(visible, AmplitudeScalePreset.DefaultAutomatic, out _, out _, out var error));
        Assert.Equal(visible.Error, error);

        Assert.True(workflow.ApplyAutomatic(sameUnit).Success);
        Assert.Equal(AmplitudeScaleMode.Automatic, _document.State.Presentations.GetScaleSetting(Row(1)).Mode);
    }

    [Fact]
    public void ScaleEditor_FollowsTheActiveChannelAndItsCoupling()
    {
        // Counts render requests so the test can check which editor calls redraw.
        var renders = 0;
        var table = new ChannelTableController(() => renders++);
        table.Bind(_document);
        var session = table.Session;
        // With no active channel, the editor has no target and is disabled.
        Assert.False(table.GetScaleEditor(session).IsEnabled);
        table.SetActiveChannel(session, 1);

        var single = table.GetScaleEditor(session);
        var coupled = table.SetScaleCoupling(session, AmplitudeScaleCoupling.SharedByPhysicalDimension);
        var shared = table.GetScaleEditor(session);
        table.SetActiveChannelManual(session, -20, 20);

        Assert.Equal(("EEG Fp2", AmplitudeScaleCoupling.Independent, false), (single.TargetLabel, single.Coupling, single.IsShared));
        Assert.True(coupled.Changed);
        Assert.Equal(("All uV channels", true), (shared.TargetLabel, shared.IsShared));
        Assert.Equal(Range(-20, 20), table.GetScaleEditor(session).ManualRange);
        // Only two of the calls above ask for a render.
        Assert.Equal(2, renders);
        table.SetActiveChannel(session, 3);
        // Channel 3 is the annotation channel, so the editor explains why it is disabled.
        Assert.Equal("Annotation channels have no amplitude scale.", table.GetScaleEditor(session).DisabledReason);
    }

    [Fact]
    public void WheelZoom_UsesAmplitudeOnlyWhenOnAndControlIsUp()
    {
        var session = new AmplitudeWheelZoomSession();
        var changes = 0;
        session.Changed += (_, _) => changes++;

        // Select reports true only when the mode actually changes. Choosing the same mode again is
        // a no-op and raises no Changed event.
        Assert.True(session.Select(AmplitudeWheelZoomMode.On));
        Assert.False(session.Select(AmplitudeWheelZoomMode.On));

        Assert.Equal(1, changes);
        Assert.True(AmplitudeWheelZoomRouting.UsesAmplitude(session.Mode, controlPressed: false));
        // Holding Control sends the wheel elsewhere, even when amplitude zoom is on.
        Assert.False(AmplitudeWheelZoomRouting.UsesAmplitude(session.Mode, controlPressed: true));
        Assert.False(AmplitudeWheelZoomRouting.UsesAmplitude(AmplitudeWheelZoomMode.Off, controlPressed: false));
    }
}
