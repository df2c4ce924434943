using System.Globalization;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>Outcome of a recording navigation command. A no-op success has Success == true
/// and Changed == false; Clamped is set when the effective position differs from the request.</summary>
public sealed class NavigationCommandResult
{
    private NavigationCommandResult(
        bool success,
        bool changed,
        TimePosition? effectiveTarget,
        bool clamped,
        string message)
    {
        Success = success;
        Changed = changed;
        EffectiveTarget = effectiveTarget;
        Clamped = clamped;
        Message = message;
    }

    public bool Success { get; }

    public bool Changed { get; }

    /// <summary>Effective position after the command; null on failure.</summary>
    public TimePosition? EffectiveTarget { get; }

    public bool Clamped { get; }

    public string Message { get; }

    internal static NavigationCommandResult Failure(string message) =>
        new(false, false, null, false, message);

    internal static NavigationCommandResult Applied(
        bool changed, TimePosition effectiveTarget, bool clamped, string message) =>
        new(true, changed, effectiveTarget, clamped, message);
}

/// <summary>
/// Pure command layer for keyboard navigation of the committed timeline window on one
/// recording's own navigation state. Stateless: every call mutates only the supplied state
/// through its existing movement methods. No UI framework and no filesystem dependency.
///
/// Absolute targets (go-to start/end/timestamp) jump to a position through JumpToTime.
/// Changed is detected from the state's NavigationVersion.
/// </summary>
public sealed class RecordingNavigationCommandController
{
    /// <summary>
    /// Tolerance for comparing the effective position or duration against the requested one
    /// when deciding whether the result was clamped.
    /// </summary>
    private const double ClampEpsilon = 1e-9;

    public NavigationCommandResult GoToStart(RecordingDocumentState state) =>
        GoToTime(state, TimePosition.Start);

    public NavigationCommandResult GoToEnd(RecordingDocumentState state)
    {
        if (state is null || !state.HasViewableDuration)
        {
            return NavigationCommandResult.Failure("No viewable recording to navigate.");
        }

        // Going to the end targets the recording duration; JumpToTime decides where the window
        // actually lands.
        return GoToTime(state, TimePosition.FromSeconds(state.RecordingDurationSeconds));
    }

    public NavigationCommandResult GoToTimestamp(RecordingDocumentState state, string? input)
    {
        if (state is null || !state.HasViewableDuration)
        {
            return NavigationCommandResult.Failure("No viewable recording to navigate.");
        }

        // Failed parses return the parser's own message unchanged.
        var parsed = TimestampParser.Parse(input);
        if (!parsed.Success)
        {
            return NavigationCommandResult.Failure(parsed.Message);
        }

        return GoToTime(state, parsed.Position);
    }

    public NavigationCommandResult GoToTime(RecordingDocumentState state, TimePosition target)
    {
        if (state is null || !state.HasViewableDuration)
        {
            return NavigationCommandResult.Failure("No viewable recording to navigate.");
        }

        // Changed is read from NavigationVersion before and after, so a jump to the current
        // position succeeds with Changed false.
        var beforeVersion = state.NavigationVersion;
        state.JumpToTime(target);
        var changed = state.NavigationVersion != beforeVersion;

        // The effective position is the state's cursor after the jump (the target when there is
        // none); it counts as clamped when it lies further than epsilon from the target.
        var effective = state.Cursor ?? target;
        // With ClampEpsilon 1e-9, a target of 500 s whose cursor ends at 300 s reports Clamped;
        // tiny float drift does not.
        var clamped = Math.Abs(effective.Seconds - target.Seconds) > ClampEpsilon;
        var message = clamped
            ? $"Clamped to {Format(effective.Seconds)} s (recording bounds)."
            : $"Jumped to {Format(effective.Seconds)} s.";
        return NavigationCommandResult.Applied(changed, effective, clamped, message);
    }

    public NavigationCommandResult Page(RecordingDocumentState state, int direction)
    {
        if (state is null || !state.HasViewableDuration || state.Window is null)
        {
            return NavigationCommandResult.Failure("No viewable recording to navigate.");
        }

        // Only one window step per call, so paging is always exactly one window duration.
        if (direction is not (-1 or 1))
        {
            return NavigationCommandResult.Failure("Page direction must be previous or next.");
        }

        var beforeVersion = state.NavigationVersion;
        state.MoveWindow(direction * state.Window.DurationSeconds);
        var changed = state.NavigationVersion != beforeVersion;

        var effective = TimePosition.FromSeconds(state.Window.StartSeconds);
        // An unchanged version means the move was blocked, which is reported as a boundary through
        // the Clamped flag.
        var boundary = !changed;
        var message = boundary
            ? (direction < 0 ? "Already at the recording start." : "Already at the recording end.")
            : (direction < 0 ? "Moved to the previous window." : "Moved to the next window.");
        return NavigationCommandResult.Applied(changed, effective, boundary, message);
    }

    public NavigationCommandResult SetDuration(RecordingDocumentState state, double durationSeconds)
    {
        if (state is null || !state.HasViewableDuration || state.Window is null)
        {
            return NavigationCommandResult.Failure("No viewable recording to navigate.");
        }

        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0)
        {
            return NavigationCommandResult.Failure("Duration must be a positive number of seconds.");
        }

        // Center on the cursor when it lies inside the committed window, else on the window's
        // center, and clamp the duration to the viewable recording.
        double windowCenter;
        if (state.Cursor is { } cursor
            && cursor.Seconds >= state.Window.StartSeconds
            && cursor.Seconds <= state.Window.EndSeconds)
        {
            windowCenter = cursor.Seconds;
        }
        else
        {
            windowCenter = state.Window.StartSeconds + state.Window.DurationSeconds / 2;
        }

        // The duration is capped to the recording length: asking for 60 s on a 40 s recording
        // gives 40 s and Clamped.
        var effectiveDuration = Math.Min(durationSeconds, state.RecordingDurationSeconds);
        // Only the start is kept at or above 0; centering at 5 s with a 20 s window starts at 0,
        // not -5.
        var newStart = Math.Max(0, windowCenter - effectiveDuration / 2);

        var beforeVersion = state.NavigationVersion;
        state.SetWindow(ActiveTimeWindow.FromStartAndDuration(newStart, effectiveDuration));

        var changed = state.NavigationVersion != beforeVersion;
        var clamped = Math.Abs(effectiveDuration - durationSeconds) > ClampEpsilon;
        // The reported position is the chosen center, not the new window start.
        var effective = TimePosition.FromSeconds(windowCenter);
        var message = clamped
            ? $"Window duration limited to {Format(effectiveDuration)} s by the recording length."
            : $"Window duration set to {Format(effectiveDuration)} s.";
        return NavigationCommandResult.Applied(changed, effective, clamped, message);
    }

    /// <summary>
    /// Invariant culture keeps messages independent of locale, with up to three decimals.
    /// </summary>
    private static string Format(double seconds) =>
        seconds.ToString("0.###", CultureInfo.InvariantCulture);
}
