/*
 * Turns a selected annotation overlay into a go-to-time navigation on the recording. It returns a
 * failure result instead of throwing when there is no viewable recording, no target, or a
 * non-finite onset.
 */
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

/// <summary>
/// Creates discrete annotation-to-signal navigation requests. Negative onsets
/// are clamped to the recording start before navigating.
/// </summary>
public sealed class AnnotationNavigationController
{
    private readonly RecordingNavigationCommandController _navigation;

    public AnnotationNavigationController(
        RecordingNavigationCommandController? navigation = null)
    {
        // Without an injected controller, a default one is created.
        _navigation = navigation ?? new RecordingNavigationCommandController();
    }

    public NavigationCommandResult GoToAnnotation(
        RecordingDocumentState state,
        AnnotationOverlay target)
    {
        if (state is null || !state.HasViewableDuration)
        {
            return NavigationCommandResult.Failure(
                "No viewable recording to navigate.");
        }

        if (target is null)
        {
            return NavigationCommandResult.Failure(
                "No annotation selected.");
        }

        double requestedSeconds = target.OnsetSeconds;
        if (double.IsNaN(requestedSeconds)
            || double.IsInfinity(requestedSeconds))
        {
            return NavigationCommandResult.Failure(
                "Annotation onset is not a finite time; navigation was not performed.");
        }

        // Only negative onsets change: -2.5 s becomes 0, while 12 s stays 12; no upper clamp is
        // applied here.
        double clampedSeconds = Math.Max(0, requestedSeconds);
        return _navigation.GoToTime(
            state,
            TimePosition.FromSeconds(clampedSeconds));
    }
}
