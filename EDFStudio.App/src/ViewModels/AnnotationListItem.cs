using System;
using System.Globalization;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// One row of the annotation list. A point annotation keeps its onset label; a duration event also
/// carries its duration so a time-interval annotation is shown as time onset plus duration.
/// </summary>
public sealed class AnnotationListItem
{
    private const string NoTextLabel = "(no text)";

    public AnnotationListItem(AnnotationOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        Overlay = overlay;
    }

    public AnnotationOverlay Overlay { get; }

    public double OnsetSeconds => Overlay.OnsetSeconds;

    /// <summary>
    /// Invariant culture with up to three decimals and no trailing zeros: 3 becomes "3 s", 12.5
    /// becomes "12.5 s" and 1.23456 becomes "1.235 s".
    /// </summary>
    public string DisplayOnset =>
        Overlay.OnsetSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " s";

    /// <summary>
    /// Annotations without text get a visible placeholder so the row and the spoken label never end
    /// blank.
    /// </summary>
    public string DisplayText => Overlay.HasText ? Overlay.Text : NoTextLabel;

    /// <summary>
    /// A full spoken label: verbosity never hides the onset, duration, or text.
    /// </summary>
    public string AccessibleName =>
        Overlay.IsDurationEvent
            ? $"Annotation at {DisplayOnset}, duration " +
              $"{Overlay.DurationSeconds.ToString("0.###", CultureInfo.InvariantCulture)} s, {DisplayText}"
            : $"Annotation at {DisplayOnset}, {DisplayText}";

    /// <summary>
    /// Any consumer that falls back to ToString receives the full spoken label.
    /// </summary>
    public override string ToString() => AccessibleName;
}
