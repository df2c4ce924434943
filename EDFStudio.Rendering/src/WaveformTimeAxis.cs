/*
 * Converts between recording-relative seconds and the text shown on a waveform time axis, in one
 * of three bases: clock time offset from the recording start, a sample index at the active
 * channel's rate, or elapsed time. Format and FormatRange render seconds in the chosen basis, and
 * TryParse reverses this for user input after checking that the basis has the data it needs. The
 * two structs carry the plot area's horizontal pixel extents and the tick positions and labels
 * that come out of this conversion.
 */
using System;
using System.Globalization;
using EDFStudio.Core.Measurements;

namespace EDFStudio.Rendering;

/// <summary>Describes the interpretation of recording-relative waveform seconds.</summary>
public sealed record WaveformTimeAxisContext(
    WaveformTimeDisplayMode Mode,
    DateTime? RecordingStart = null,
    int? ChannelIndex = null,
    string? ChannelLabel = null,
    double? SampleRate = null)
{
    /// <summary>Elapsed recording time context.</summary>
    public static WaveformTimeAxisContext Elapsed { get; } = new(WaveformTimeDisplayMode.Elapsed);

    /// <summary>Gets whether the requested basis is available.</summary>
    public bool IsAvailable => Mode switch
    {
        WaveformTimeDisplayMode.Absolute => RecordingStart.HasValue,
        WaveformTimeDisplayMode.ActiveChannelSamples => ChannelIndex is >= 0 && SampleRate is > 0 && double.IsFinite(SampleRate.Value),
        _ => true
    };

    /// <summary>Compact axis mode label.</summary>
    public string ModeLabel => Mode switch
    {
        WaveformTimeDisplayMode.Absolute => "Clock time",
        WaveformTimeDisplayMode.ActiveChannelSamples => "Sample index",
        _ => "Elapsed time"
    };

    /// <summary>Short contextual basis shown with values where axis space is limited.</summary>
    public string BasisLabel => Mode switch
    {
        WaveformTimeDisplayMode.Absolute when RecordingStart is DateTime start
            => $"recording start {start:yyyy-MM-dd HH:mm:ss}",
        WaveformTimeDisplayMode.ActiveChannelSamples when ChannelIndex is int channel && SampleRate is double rate
            => $"{ChannelLabel ?? $"channel {channel + 1}"} at {rate:0.###} Hz",
        _ => "recording-relative"
    };

    /// <summary>Formats recording-relative seconds without changing them.</summary>
    public string Format(double recordingRelativeSeconds)
    {
        // Non-finite input such as NaN or infinity gets a dash rather than a time or sample
        // number.
        if (!double.IsFinite(recordingRelativeSeconds)) return "—";
        // A mode whose data is missing falls through to elapsed formatting. For example, at 256
        // Hz, 1.5 s gives sample "384", and at 1 Hz, 2.5 s rounds away from zero to "3". Negative
        // seconds are clamped to zero only in elapsed mode.
        return Mode switch
        {
            WaveformTimeDisplayMode.Absolute when RecordingStart is DateTime start
                => start.AddSeconds(recordingRelativeSeconds).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
            WaveformTimeDisplayMode.ActiveChannelSamples when SampleRate is double rate && rate > 0
                => Math.Round(recordingRelativeSeconds * rate, MidpointRounding.AwayFromZero)
                    .ToString("0", CultureInfo.InvariantCulture),
            _ => ElapsedTimeFormatter.FormatElapsed(Math.Max(0, recordingRelativeSeconds))
        };
    }

    /// <summary>Formats a visible interval with its time basis.</summary>
    public string FormatRange(double startSeconds, double endSeconds)
    {
        // Time modes end with the lowercased mode label, such as "(clock time)".
        if (Mode != WaveformTimeDisplayMode.ActiveChannelSamples)
            return $"{Format(startSeconds)}–{Format(endSeconds)} ({ModeLabel.ToLowerInvariant()})";
        // With no label, channel index 2 and 256 Hz, the suffix reads "(channel 3 at 256 Hz)". If
        // the index or rate is missing, it reads "(recording-relative)".
        return $"samples {Format(startSeconds)}–{Format(endSeconds)} ({BasisLabel})";
    }

    /// <summary>Parses input in the same basis as the visible waveform axis.</summary>
    public bool TryParse(string? input, out TimePosition position, out string message)
    {
        // Both out values are set before any early return, so every failure returns the start
        // position with a message.
        position = TimePosition.Start;
        message = string.Empty;
        // Passing this check means RecordingStart exists, or SampleRate is finite and positive,
        // which the null-forgiving reads below depend on.
        if (!IsAvailable) { message = ModeLabel + " is unavailable for this recording."; return false; }
        switch (Mode)
        {
            case WaveformTimeDisplayMode.Absolute:
                // Accepts a space or a 'T' between date and time, with or without milliseconds,
                // matching what Format writes.
                string[] formats = ["yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss"];
                if (!DateTime.TryParseExact(input?.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                { message = "Enter clock time as yyyy-MM-dd HH:mm:ss[.fff]."; return false; }
                // Input equal to the recording start gives 0 s.
                var seconds = (parsed - RecordingStart!.Value).TotalSeconds;
                if (!double.IsFinite(seconds) || seconds < 0) { message = "Clock time must not be before the recording start."; return false; }
                position = TimePosition.FromSeconds(seconds);
                return true;
            case WaveformTimeDisplayMode.ActiveChannelSamples:
                // NumberStyles.None rejects signs, separators and inner whitespace, so only plain
                // digits pass after the trim. Null input fails the parse.
                if (!long.TryParse(input?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var sample) || sample < 0)
                { message = "Enter a non-negative whole sample index."; return false; }
                // Sample 384 at 256 Hz becomes 1.5 s.
                position = TimePosition.FromSeconds(sample / SampleRate!.Value);
                return true;
            default:
                // Elapsed input, and any other mode value, goes to the shared timestamp parser,
                // and its message is passed on when it fails.
                var elapsed = TimestampParser.Parse(input);
                if (!elapsed.Success) { message = elapsed.Message; return false; }
                position = elapsed.Position;
                return true;
        }
    }
}

/// <summary>Screen-space horizontal extents of the waveform's plot-data area.</summary>
public readonly record struct WaveformHorizontalDataArea(float Left, float Right)
{
    /// <summary>No visible data area.</summary>
    public static WaveformHorizontalDataArea Empty { get; } = new(0, 0);
    /// <summary>Data-area width in device-independent pixels.</summary>
    public float Width => Math.Max(0, Right - Left);
    /// <summary>True when both extents are finite and ordered.</summary>
    public bool IsValid => float.IsFinite(Left) && float.IsFinite(Right) && Right > Left;
}

/// <summary>Presentation-layer tick value for waveform time axes.</summary>
public readonly record struct WaveformTimeTick(double TimeSeconds, double X, string Label);
