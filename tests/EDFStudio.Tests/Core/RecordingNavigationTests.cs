/*
 * Tests the navigation methods on RecordingDocumentState, using single-channel documents from
 * Documents.Create that are 100 s long by default. Each command returns whether the window
 * changed, and NavigationVersion rises once per change, so a refused or no-op move leaves it as it
 * was. The cases cover panning by window fractions, zooming around an anchor, zoom limits,
 * centring jumps, shifting a window back inside the recording, and a zero-length recording that
 * has no window.
 */
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;
using Xunit;

namespace EDFStudio.Tests.Core;

public sealed class RecordingNavigationTests
{
    /// <summary>
    /// A new state starts with a 10 s window at 0, or with the whole recording when it is shorter
    /// (0..8 s for 8 s).
    /// </summary>
    private static RecordingDocumentState State(int seconds = 100) => Documents.Create("nav", seconds).State;

    /// <summary>
    /// Window is null only for a recording without duration, so this helper is used only where a
    /// window exists.
    /// </summary>
    private static (double Start, double End) Span(RecordingDocumentState state) =>
        (state.Window!.StartSeconds, state.Window.EndSeconds);

    [Fact]
    public void PanByFraction_MovesByWindowFractions_AndStopsAtTheStart()
    {
        var state = State();
        Assert.Equal((0d, 10d), Span(state));

        // 0.25 of a 10 s window is 2.5 s. Panning back a whole window would reach -7.5, so it is
        // clamped to 0..10, which still counts as a change.
        Assert.True(state.PanByFraction(0.25));
        Assert.Equal((2.5, 12.5), Span(state));
        Assert.True(state.PanByFraction(-1));
        Assert.Equal((0d, 10d), Span(state));
        Assert.Equal(2, state.NavigationVersion);

        // Already at 0, the pan moves nothing, returns false and leaves the version at 2.
        Assert.False(state.PanByFraction(-1));
        Assert.Equal(2, state.NavigationVersion);
    }

    [Fact]
    public void ZoomAt_KeepsTheAnchorAtItsFractionOfTheWindow()
    {
        var state = State();
        state.SetWindow(ActiveTimeWindow.Create(40, 50));

        // The anchor 42.5 sits a quarter of the way into 40..50. Factor 2 halves the width to 5 s
        // and keeps the anchor a quarter in: 42.5 - 1.25 = 41.25, to 46.25. Factor 0.5 doubles it
        // back to 40..50.
        Assert.True(state.ZoomAt(TimePosition.FromSeconds(42.5), 2, NavigationZoomLimits.Default));
        Assert.Equal((41.25, 46.25), Span(state));
        Assert.True(state.ZoomAt(TimePosition.FromSeconds(42.5), 0.5, NavigationZoomLimits.Default));
        Assert.Equal((40d, 50d), Span(state));
    }

    [Fact]
    public void Zoom_StopsAtTheLimitsAndTheRecordingLength()
    {
        var state = State();
        var limits = new NavigationZoomLimits(5, 20);
        state.SetWindow(ActiveTimeWindow.Create(40, 50));

        // Zooming in by 4 would give 2.5 s, below the 5 s minimum, so the window stops at 5 s
        // around its centre 45: 42.5..47.5. It cannot shrink further, so the next zoom in returns
        // false and keeps the version.
        Assert.True(state.ZoomIn(4, limits));
        Assert.Equal((42.5, 47.5), Span(state));
        var version = state.NavigationVersion;
        Assert.False(state.ZoomIn(1.2, limits));
        Assert.Equal(version, state.NavigationVersion);

        // Zooming out by 10 would give 50 s, so the width is held at the 20 s maximum around
        // centre 45: 35..55.
        Assert.True(state.ZoomOut(10, limits));
        Assert.Equal((35d, 55d), Span(state));

        // An 8 s recording already shows all of itself, so zooming out is refused and the version
        // stays 0.
        var shortState = State(seconds: 8);
        Assert.Equal((0d, 8d), Span(shortState));
        Assert.False(shortState.ZoomOut(1.2, NavigationZoomLimits.Default));
        Assert.Equal(0, shortState.NavigationVersion);
    }

    [Fact]
    public void JumpToTime_CentresOnTheTarget_ClampedAtTheEnds()
    {
        var state = State();

        // Centring 50 in a 10 s window gives 45..55.
        Assert.True(state.JumpToTime(TimePosition.FromSeconds(50)));
        Assert.Equal((45d, 55d), Span(state));

        // A target past the end is clamped to 100 s, which moves the cursor there too, and the
        // window stops at 90..100.
        Assert.True(state.JumpToTime(TimePosition.FromSeconds(500)));
        Assert.Equal((90d, 100d), Span(state));
        Assert.Equal(100, state.Cursor!.Value.Seconds);

        Assert.True(state.JumpToTime(TimePosition.Start));
        Assert.Equal((0d, 10d), Span(state));
        var version = state.NavigationVersion;
        // A second jump to the start finds the window already there and changes nothing.
        Assert.False(state.JumpToTime(TimePosition.Start));
        Assert.Equal(version, state.NavigationVersion);
    }

    [Fact]
    public void SetWindow_ShiftsAWindowPastTheEndBackInside()
    {
        var state = State();

        // 95..105 overruns the 100 s end and is shifted to 90..100, keeping its 10 s width. Asking
        // again produces the same window, so no change is reported.
        Assert.True(state.SetWindow(ActiveTimeWindow.Create(95, 105)));
        Assert.Equal((90d, 100d), Span(state));
        Assert.False(state.SetWindow(ActiveTimeWindow.Create(95, 105)));
    }

    [Fact]
    public void RecordingWithoutDuration_HasNoWindow_AndCommandsChangeNothing()
    {
        // Zero records mean no viewable duration, so the window stays null and every command
        // returns false.
        var state = State(seconds: 0);

        Assert.False(state.HasViewableDuration);
        Assert.Null(state.Window);
        Assert.False(state.SetWindow(ActiveTimeWindow.Create(0, 10)));
        Assert.False(state.JumpToTime(TimePosition.Start));
        Assert.False(state.PanByFraction(1));
        Assert.Equal(0, state.NavigationVersion);
    }
}
