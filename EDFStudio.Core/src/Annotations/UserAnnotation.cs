namespace EDFStudio.Core.Annotations;

/// <summary>
/// A user-authored marker on a document's timeline — the per-session layer
/// that sits above the recording's own annotations.
/// </summary>
/// <param name="Id">The annotation's stable identity.</param>
/// <param name="Version">A file-local version, greater on every change.</param>
/// <param name="OnsetSeconds">Seconds after the recording's start.</param>
/// <param name="DurationSeconds">Seconds; zero marks a point annotation.</param>
/// <param name="Text">The annotation's note.</param>
public sealed record UserAnnotation(
    Guid Id,
    long Version,
    double OnsetSeconds,
    double DurationSeconds,
    string Text)
{
    /// <summary>
    /// Seconds after the recording's start at which the annotation ends:
    /// the sum of <see cref="OnsetSeconds"/> and
    /// <see cref="DurationSeconds"/>.
    /// </summary>
    public double EndSeconds => OnsetSeconds + DurationSeconds;
}

/// <summary>
/// The user-supplied parts of an annotation before the session assigns its
/// identity and version.
/// </summary>
public sealed record UserAnnotationDraft(double OnsetSeconds, double DurationSeconds, string Text);
