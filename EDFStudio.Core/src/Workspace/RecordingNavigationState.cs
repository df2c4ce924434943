using EDFStudio.Core.Measurements;

namespace EDFStudio.Core.Workspace;

/// <summary>
/// Immutable, copyable snapshot of one open recording's navigation: its viewable
/// duration, the active time window, an optional cursor, and a monotonic version
/// that increments on every state-changing command.
/// </summary>
/// <remarks>
/// The viewable duration is NaN when unknown (for example a discontinuous EDF+D
/// recording, or a format whose records carry no reliable duration).
/// </remarks>
public sealed class RecordingNavigationState : IEquatable<RecordingNavigationState>
{
    /// <param name="recordingDurationSeconds">
    /// The recording's viewable duration in seconds, or NaN when unknown.
    /// </param>
    /// <param name="window">The active time window.</param>
    /// <param name="cursor">The optional cursor position; null when no cursor is set.</param>
    /// <param name="version">The monotonic navigation version (starts at 0 per open recording).</param>
    public RecordingNavigationState(
        double recordingDurationSeconds,
        ActiveTimeWindow window,
        TimePosition? cursor,
        long version)
    {
        // Arguments are stored as given, so a NaN duration passes through. HasViewableDuration
        // treats NaN, infinities, zero and negative values as not viewable.
        this.RecordingDurationSeconds = recordingDurationSeconds;
        // Equals compares the window with the static object.Equals and ToString checks it for
        // null, so a null window neither throws in Equals nor in ToString.
        this.Window = window;
        // A null cursor means no cursor is set. Nullable.Equals treats two unset cursors as equal.
        this.Cursor = cursor;
        // Version takes no part in Equals or GetHashCode, so snapshots that differ only in version
        // compare equal and hash alike.
        this.Version = version;
    }

    /// <summary>
    /// The recording's viewable duration in seconds. NaN when unknown (for
    /// example an EDF+D recording or one whose records carry no reliable
    /// continuous duration). Check <see cref="HasViewableDuration"/> before
    /// dividing or indexing by this value.
    /// </summary>
    public double RecordingDurationSeconds { get; }

    /// <summary>
    /// True when <see cref="RecordingDurationSeconds"/> is a finite, strictly
    /// positive value.
    /// </summary>
    public bool HasViewableDuration =>
        !double.IsNaN(this.RecordingDurationSeconds)
        && !double.IsInfinity(this.RecordingDurationSeconds)
        && this.RecordingDurationSeconds > 0;

    /// <summary>The active time window on the recording timeline.</summary>
    public ActiveTimeWindow Window { get; }

    /// <summary>The optional cursor position; null when no cursor is set.</summary>
    public TimePosition? Cursor { get; }

    /// <summary>Monotonic navigation version; increments on every state-changing command.</summary>
    public long Version { get; }

    /// <inheritdoc />
    public bool Equals(RecordingNavigationState? other) =>
        other is not null
        && this.RecordingDurationSeconds.Equals(other.RecordingDurationSeconds)
        && Equals(this.Window, other.Window)
        && Nullable.Equals(this.Cursor, other.Cursor);

    /// <inheritdoc />
    public override bool Equals(object? obj) => this.Equals(obj as RecordingNavigationState);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(this.RecordingDurationSeconds, this.Window, this.Cursor);

    /// <inheritdoc />
    public override string ToString() =>
        $"Navigation(dur={this.RecordingDurationSeconds:0.###}s, {(this.Window is null ? "no window" : this.Window.ToString())}, {(this.Cursor is null ? "no cursor" : this.Cursor.ToString())}, v{this.Version})";
}
