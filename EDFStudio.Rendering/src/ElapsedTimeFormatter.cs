namespace EDFStudio.Rendering;

/// <summary>
/// Formats recording time for the timeline overview chrome. Times below one day
/// read as a digital clock (<c>H:mm:ss.fff</c>, no padded day field); whole days
/// are prefixed (<c>5d 5:01:44.63</c>) so short recordings never look zero-padded
/// against long ones. A range joins its endpoints with an en dash.
/// </summary>
public static class ElapsedTimeFormatter
{
    public static string FormatElapsed(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0)
        {
            return "0:00:00";
        }

        // Above this, seconds * 1000 would exceed the long range and the cast would not give a
        // usable count, so such input reads as zero like negative or non-finite input.
        if (seconds > 9.223372036854776E15)
        {
            return "0:00:00";
        }

        // Rounded to whole milliseconds first so every field derives from one integer; 59.9996 s
        // becomes 60000 ms and reads 0:01:00, not 0:00:60.
        var totalMilliseconds = (long)Math.Round(seconds * 1000);
        long days = totalMilliseconds / 86_400_000;
        long remaining = totalMilliseconds - (days * 86_400_000);
        var hours = (int)(remaining / 3_600_000);
        remaining -= hours * 3_600_000L;
        var minutes = (int)(remaining / 60_000);
        remaining -= minutes * 60_000L;
        var wholeSeconds = (int)(remaining / 1000);
        var milliseconds = (int)(remaining % 1000);

        // Milliseconds with trailing zeros trimmed; whole seconds stay plain.
        var fraction = milliseconds > 0 ?
            ((milliseconds / 1000d).ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture))[1..]
            : string.Empty;
        // Seconds are padded to two digits before the fraction: 5.2 s reads 0:00:05.2.
        var secondsText = wholeSeconds.ToString("00") + fraction;
        // Hours are not padded, so 3723 s reads 1:02:03 and 450000 s reads 5d 5:00:00.
        return days > 0
            ? $"{days}d {hours}:{minutes:00}:{secondsText}"
            : $"{hours}:{minutes:00}:{secondsText}";
    }

    public static string FormatRange(TimelineOverview overview)
    {
        if (!overview.HasWindow)
        {
            return "No recording loaded";
        }

        return FormatElapsed(overview.VisibleStartSeconds) + " – " +
            FormatElapsed(overview.VisibleEndSeconds);
    }

    public static string FormatRangeTooltip(TimelineOverview overview)
    {
        if (!overview.HasWindow)
        {
            return "No recording loaded";
        }

        var start = FormatElapsed(overview.VisibleStartSeconds);
        var end = FormatElapsed(overview.VisibleEndSeconds);
        // Duration and total are formatted with the same clock so the tooltip compares like with
        // like.
        var duration = FormatElapsed(overview.VisibleDurationSeconds);
        var recordingDuration = FormatElapsed(overview.RecordingDurationSeconds);
        return $"{start} – {end} ({duration} of {recordingDuration})";
    }
}
