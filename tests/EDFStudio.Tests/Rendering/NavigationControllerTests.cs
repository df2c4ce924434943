/*
 * Tests the command layer above RecordingDocumentState. RecordingNavigationCommandController
 * results report Success, Changed, Clamped and a message. NavigationShortcutDispatcher turns
 * shortcuts into those commands. OverviewTimelineController maps clicks and drags at a fraction of
 * the overview onto window moves. All tests share one single-channel 100 s state with a 10 s
 * window that starts at 0; _id names it so a drag can be checked against another document.
 */
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;
using Xunit;

namespace EDFStudio.Tests.Rendering;

/// <summary>The navigation controllers move a 100 s recording's 10 s window through its state.</summary>
public sealed class NavigationControllerTests
{
    private readonly RecordingDocumentId _id = RecordingDocumentId.Create();
    private readonly RecordingDocumentState _state;
    private readonly RecordingNavigationCommandController _commands = new();

    public NavigationControllerTests()
    {
        _state = new RecordingDocumentState(_id, RenderingFixtures.Channels(1, seconds: 100), 100);
    }

    [Fact]
    public void GoToTimestamp_CentresOnTheParsedTime_ClampsPastTheEnd_AndPassesParseErrorsOn()
    {
        // 30 s centred in a 10 s window puts the start at 25.
        var moved = _commands.GoToTimestamp(_state, "0:00:30");
        Assert.True(moved.Success && moved.Changed && !moved.Clamped);
        Assert.Equal(25, _state.Window!.StartSeconds, 9);

        // Five minutes is past the 100 s end, so the target is clamped to 100, the window to
        // 90..100, and the result says so.
        var clamped = _commands.GoToTimestamp(_state, "0:05:00");
        Assert.True(clamped.Clamped);
        Assert.Equal(100, clamped.EffectiveTarget!.Value.Seconds);
        Assert.Equal(90, _state.Window!.StartSeconds, 9);

        var failed = _commands.GoToTimestamp(_state, "soon");
        Assert.False(failed.Success);
        // The parser's error message is passed on unchanged.
        Assert.Equal(TimestampParser.Parse("soon").Message, failed.Message);
    }

    [Fact]
    public void Page_IsBlockedAtTheStart_AndMovesOneWindowForward()
    {
        // Paging back at 0 succeeds as a command but is clamped and changes nothing.
        var blocked = _commands.Page(_state, -1);
        Assert.True(blocked.Success && blocked.Clamped && !blocked.Changed);
        Assert.Equal("Already at the recording start.", blocked.Message);

        // Paging forward moves one whole window, from 0..10 to 10..20.
        Assert.True(_commands.Page(_state, 1).Changed);
        Assert.Equal(10, _state.Window!.StartSeconds, 9);
    }

    [Fact]
    public void SetDuration_LongerThanTheRecording_IsClampedToIt()
    {
        // 500 s is cut to the full 100 s recording.
        var result = _commands.SetDuration(_state, 500);
        Assert.True(result.Clamped && result.Changed);
        Assert.Equal(100, _state.Window!.DurationSeconds, 9);
    }

    [Fact]
    public void ShortcutDispatcher_PansAQuarterWindow_JumpsToTheEnd_AndReportsBlockedMoves()
    {
        var dispatcher = new NavigationShortcutDispatcher();
        // Panning left at the start is blocked and returns false. Panning right moves a quarter of
        // the 10 s window, 2.5 s.
        Assert.False(dispatcher.Execute(NavigationShortcut.PanLeft, _state, _commands));
        Assert.True(dispatcher.Execute(NavigationShortcut.PanRight, _state, _commands));
        Assert.Equal(2.5, _state.Window!.StartSeconds, 9);

        // After the jump the window ends at 100, so paging forward is blocked.
        Assert.True(dispatcher.Execute(NavigationShortcut.JumpEnd, _state, _commands));
        Assert.Equal(100, _state.Window!.EndSeconds, 9);
        Assert.False(dispatcher.Execute(NavigationShortcut.PageForward, _state, _commands));
    }

    [Fact]
    public void OverviewClick_RecentresTheWindow_AndARepeatedClickChangesNothing()
    {
        var overview = new OverviewTimelineController();
        // Clicking at 0.5 of 100 s centres the window on 50: 45..55. The same click again lands on
        // the same window and reports no change.
        Assert.True(overview.Click(_state, 0.5));
        Assert.Equal(45, _state.Window!.StartSeconds, 9);
        Assert.False(overview.Click(_state, 0.5));
    }

    [Fact]
    public void OverviewDrag_MovesByThePointerTravel_AndEndsOnAnotherDocument()
    {
        var overview = new OverviewTimelineController();
        // Pointer travel from 0.2 to 0.3 is 0.1 of 100 s, so the window moves 10 s, from start 0
        // to start 10.
        overview.BeginDrag(_state, _id, 0.2);
        Assert.True(overview.UpdateDrag(_state, _id, 0.3));
        Assert.Equal(10, _state.Window!.StartSeconds, 9);

        // An update that names another document ends the drag without moving this window.
        Assert.False(overview.UpdateDrag(_state, RecordingDocumentId.Create(), 0.5));
        Assert.False(overview.IsDragging);
        Assert.Equal(10, _state.Window!.StartSeconds, 9);
    }
}
