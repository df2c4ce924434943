using System;
using System.Globalization;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Static formatting helpers for metadata display. All culture-invariant,
/// deterministic, and suitable for unit testing without WPF.
/// </summary>
public static class MetadataFormatter
{
    /// <summary>
    /// Sentinel returned when a text value is absent or blank.
    /// </summary>
    public const string NotSpecified = "Not specified";

    /// <summary>
    /// Formats a text value. Returns <see cref="NotSpecified"/> when
    /// the value is null, empty, or whitespace-only.
    /// </summary>
    public static string TextOrNotSpecified(string? value)
    {
        // The returned text is trimmed, so surrounding spaces do not show, while a value that is
        // only whitespace counts as absent.
        if (!string.IsNullOrWhiteSpace(value))
            return value.Trim();
        return NotSpecified;
    }

    /// <summary>
    /// Returns true when the text value is non-empty after trimming.
    /// </summary>
    public static bool IsTextAvailable(string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Formats an EDF start date and time pair into a readable string.
    /// If both date and time are absent or blank, returns
    /// <see cref="NotSpecified"/>. A parseable pair becomes
    /// "yyyy-MM-dd HH:mm:ss" using culture-invariant formatting; otherwise
    /// the trimmed parts are returned as given.
    /// </summary>
    public static string FormatStartDateTime(string? startDate, string? startTime)
    {
        bool dateAvail = !string.IsNullOrWhiteSpace(startDate);
        bool timeAvail = !string.IsNullOrWhiteSpace(startTime);

        if (!dateAvail && !timeAvail)
            return NotSpecified;

        string datePart = startDate?.Trim() ?? string.Empty;
        string timePart = startTime?.Trim() ?? string.Empty;

        // EDF dates are dd.mm.yy and times are hh.mm.ss; values that do not
        // parse fall through to the raw join below rather than throwing.
        if (datePart.Length > 0 && timePart.Length > 0)
        {
            if (RecordingTimeAxisFactory.TryParseRecordingStart(datePart, timePart, out DateTime dt))
            {
                return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            // The raw join drops the parsed form, so for example "31.02.99" with "10.00.00" shows
            // as typed.
            return datePart + " " + timePart;
        }
        if (datePart.Length > 0) return datePart;
        return timePart;
    }

    /// <summary>
    /// Formats a duration in seconds into a compact human-readable string
    /// like "12h 05m 30s" or "45s". Culture-invariant.
    /// </summary>
    public static string FormatDuration(double totalSeconds)
    {
        // Zero, negative and NaN-free non-positive inputs give "0 s", with a space, unlike the
        // "45s" form below.
        if (totalSeconds <= 0.0)
            return "0 s";
        // TimeSpan.FromSeconds throws for NaN or values beyond the TimeSpan range, so callers must
        // pass finite durations.
        TimeSpan ts = TimeSpan.FromSeconds(totalSeconds);
        if (ts.TotalDays >= 1.0)
            return $"{(int)ts.TotalDays}d {ts.Hours:D2}h {ts.Minutes:D2}m {ts.Seconds:D2}s";
        if (ts.TotalHours >= 1.0)
            return $"{ts.Hours:D2}h {ts.Minutes:D2}m {ts.Seconds:D2}s";
        if (ts.TotalMinutes >= 1.0)
            return $"{ts.Minutes:D2}m {ts.Seconds:D2}s";
        // Under one minute the fraction is truncated: 59.9 gives "59s" and 0.4 gives "0s".
        return $"{ts.Seconds}s";
    }

    /// <summary>
    /// Formats a byte count into a human-readable string using binary units.
    /// Returns <see cref="NotSpecified"/> if bytes is negative (unknown).
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 0)
            return NotSpecified;
        // Units are binary: 1536 bytes gives "1.5 KB", and 1048575 bytes gives "1024.0 KB" because
        // of the F1 rounding.
        if (bytes >= 1024L * 1024 * 1024)
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("F1", CultureInfo.InvariantCulture) + " GB";
        if (bytes >= 1024L * 1024)
            return (bytes / (1024.0 * 1024.0)).ToString("F1", CultureInfo.InvariantCulture) + " MB";
        if (bytes >= 1024L)
            return (bytes / 1024.0).ToString("F1", CultureInfo.InvariantCulture) + " KB";
        return bytes.ToString(CultureInfo.InvariantCulture) + " B";
    }

    /// <summary>
    /// Formats a sample rate (Hz) with display precision, culture-invariant.
    /// </summary>
    public static string FormatSampleRate(double rate)
    {
        return EDFStudio.Rendering.NumericPresentationPolicy.Display(rate);
    }

    /// <summary>
    /// Full-precision formatting for copy/export values, culture-invariant.
    /// </summary>
    public static string FullPrecision(double value)
    {
        return EDFStudio.Rendering.NumericPresentationPolicy.FullPrecision(value);
    }

    /// <summary>
    /// Formats a physical value (min/max) with display precision,
    /// culture-invariant.
    /// </summary>
    public static string FormatPhysicalValue(double value)
    {
        return EDFStudio.Rendering.NumericPresentationPolicy.Display(value);
    }

    /// <summary>
    /// Formats an integer with culture-invariant invariant notation
    /// (no thousand separators, culture-stable).
    /// </summary>
    public static string FormatInt(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Formats a long integer with culture-invariant invariant notation.
    /// </summary>
    public static string FormatLong(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Formats a record duration in seconds (e.g., 1.0 or 0.5 s per data
    /// record), culture-invariant, with display precision and a " s" suffix.
    /// </summary>
    public static string FormatRecordDurationSeconds(double seconds)
    {
        return EDFStudio.Rendering.NumericPresentationPolicy.Display(seconds) + " s";
    }
}
