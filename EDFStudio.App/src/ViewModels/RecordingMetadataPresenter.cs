/*
 * Turns RecordingMetadata into three fixed groups of labelled rows and renders any group list as a
 * plain-text summary. Each row carries a DisplayValue for the screen and a CopyValue used by
 * BuildSummary; for durations and file size the copy form is more exact than the display form.
 * Availability is decided per row type: unset text, non-positive durations and non-positive sizes
 * are flagged, while counts never are.
 */
using System.Text;
using EDFStudio.Core.Edf;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Builds grouped recording metadata for inspection and clipboard summaries.
/// </summary>
public static class RecordingMetadataPresenter
{
    /// <summary>
    /// Groups and their rows come out in a fixed order (Identity, Timing, Structure), and the
    /// channel count comes from the caller rather than from the recording.
    /// </summary>
    public static IReadOnlyList<MetadataPropertyGroup> Build(RecordingMetadata recording, int channelCount)
    {
        ArgumentNullException.ThrowIfNull(recording);

        return
        [
            new MetadataPropertyGroup
            {
                GroupLabel = "Identity",
                Rows =
                [
                    TextRow("format", "Format", recording.FileType),
                    TextRow("version", "Version", recording.Version),
                    TextRow("patient", "Patient", recording.PatientId),
                    TextRow("recording", "Recording", recording.RecordingId)
                ]
            },
            new MetadataPropertyGroup
            {
                GroupLabel = "Timing",
                Rows =
                [
                    StartRow("start", recording.StartDate, recording.StartTime),
                    DurationRow("duration", recording.TotalDurationSeconds),
                    RecordDurationRow("record-duration", recording.RecordDurationSeconds),
                    CountRow("record-count", "Record count", recording.RecordCount)
                ]
            },
            new MetadataPropertyGroup
            {
                GroupLabel = "Structure",
                Rows =
                [
                    CountRow("channels", "Channels", channelCount),
                    BytesRow("file-size", recording.FileSizeBytes)
                ]
            }
        ];
    }

    /// <summary>
    /// Writes a title line, then a bracketed line per group and an indented "Label: CopyValue" line
    /// per row, for example "[Identity]" followed by "  Format: EDF+". TrimEnd removes the final
    /// line break, and an empty list yields only the title.
    /// </summary>
    public static string BuildSummary(IReadOnlyList<MetadataPropertyGroup> groups)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Recording metadata");
        foreach (var group in groups)
        {
            builder.AppendLine($"[{group.GroupLabel}]");
            foreach (var row in group.Rows)
            {
                builder.AppendLine($"  {row.Label}: {row.CopyValue}");
            }
        }

        return builder.ToString().TrimEnd();
    }

    private static MetadataPropertyRow TextRow(string id, string label, string? value)
    {
        var available = MetadataFormatter.IsTextAvailable(value);
        // Only available text is trimmed; otherwise both the display and copy values read "Not
        // specified".
        var display = available ? value!.Trim() : "Not specified";
        return new MetadataPropertyRow
        {
            Id = id,
            Label = label,
            DisplayValue = display,
            CopyValue = display,
            IsAvailable = available
        };
    }

    private static MetadataPropertyRow StartRow(string id, string date, string time)
    {
        var display = MetadataFormatter.FormatStartDateTime(date, time);
        // Availability is inferred by comparing against the placeholder text, so it relies on
        // FormatStartDateTime returning exactly "Not specified" for unusable input.
        var available = display != "Not specified";
        return new MetadataPropertyRow
        {
            Id = id,
            Label = "Start",
            DisplayValue = display,
            CopyValue = display,
            IsAvailable = available
        };
    }

    private static MetadataPropertyRow DurationRow(string id, double totalSeconds)
    {
        var display = MetadataFormatter.FormatDuration(totalSeconds);
        // The copy value keeps full precision with an "s" suffix. A zero, negative or NaN total
        // marks the row unavailable because each fails the > 0 test.
        var copy = $"{NumericPresentationPolicy.FullPrecision(totalSeconds)} s";
        return new MetadataPropertyRow
        {
            Id = id,
            Label = "Duration",
            DisplayValue = display,
            CopyValue = copy,
            IsAvailable = totalSeconds > 0,
            IsNumeric = true
        };
    }

    private static MetadataPropertyRow RecordDurationRow(string id, double seconds)
    {
        var display = MetadataFormatter.FormatRecordDurationSeconds(seconds);
        var copy = $"{NumericPresentationPolicy.FullPrecision(seconds)} s";
        return new MetadataPropertyRow
        {
            Id = id,
            Label = "Record duration",
            DisplayValue = display,
            CopyValue = copy,
            IsAvailable = seconds > 0,
            IsNumeric = true
        };
    }

    private static MetadataPropertyRow CountRow(string id, string label, int count)
    {
        // Counts are always marked available, including zero.
        var display = MetadataFormatter.FormatInt(count);
        return new MetadataPropertyRow
        {
            Id = id,
            Label = label,
            DisplayValue = display,
            CopyValue = display,
            IsAvailable = true,
            IsNumeric = true
        };
    }

    private static MetadataPropertyRow BytesRow(string id, long bytes)
    {
        var display = MetadataFormatter.FormatBytes(bytes);
        var available = bytes > 0;
        // Available sizes copy as the exact invariant-culture byte count, so 12345678 gives
        // "12345678 B". Zero or negative sizes copy the formatted display text instead.
        var copy = available ? $"{bytes.ToString(System.Globalization.CultureInfo.InvariantCulture)} B" : display;
        return new MetadataPropertyRow
        {
            Id = id,
            Label = "File size",
            DisplayValue = display,
            CopyValue = copy,
            IsAvailable = available,
            IsNumeric = true
        };
    }
}
