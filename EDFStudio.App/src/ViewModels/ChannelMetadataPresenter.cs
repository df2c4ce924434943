/*
 * Turns one channel's metadata inspection into labelled groups of display rows, and can flatten
 * those groups into plain text. Build sends each field through one of three row makers. KnownRow
 * handles plain text, UnitRow handles numbers that carry a separate full-precision copy and a
 * unit, and AnnotationRow handles the annotation flag. Each row keeps a short DisplayValue and a
 * CopyValue. BuildSummary later reads only the CopyValue, so the text summary carries full
 * precision and units where the row makers added them.
 */
using System.Text;

namespace EDFStudio.App.ViewModels;

public static class ChannelMetadataPresenter
{
    public static IReadOnlyList<MetadataPropertyGroup> Build(ChannelMetadataInspection inspection)
    {
        ArgumentNullException.ThrowIfNull(inspection);
        // Only a single-channel inspection gets rows; any other kind yields an empty list rather
        // than partial groups.
        if (inspection.Kind != ChannelInspectionKind.Single)
        {
            return Array.Empty<MetadataPropertyGroup>();
        }

        // Groups and rows appear in the order written here, and BuildSummary prints them in that
        // same order.
        return new[]
        {
            new MetadataPropertyGroup
            {
                GroupLabel = "Identity",
                Rows = new[]
                {
                    KnownRow("label", "Label", inspection.Label),
                    AnnotationRow(
                        "annotation",
                        inspection.IsAnnotation,
                        inspection.AnnotationStatus),
                },
            },
            new MetadataPropertyGroup
            {
                GroupLabel = "Sampling",
                Rows = new[]
                {
                    UnitRow(
                        "sample-rate",
                        "Sample rate",
                        inspection.SampleRate,
                        inspection.SampleRateFullPrecision,
                        "Hz"),
                    KnownRow(
                        "samples-per-record",
                        "Samples per record",
                        inspection.SamplesPerRecord,
                        isNumeric: true),
                    KnownRow(
                        "total-samples",
                        "Total samples",
                        inspection.TotalSamples,
                        isNumeric: true),
                },
            },
            new MetadataPropertyGroup
            {
                GroupLabel = "Physical calibration",
                Rows = new[]
                {
                    UnitRow(
                        "phys-min",
                        "Minimum",
                        inspection.PhysicalMinimum,
                        inspection.PhysicalMinimumFullPrecision,
                        UnitForDisplay(inspection.Unit)),
                    UnitRow(
                        "phys-max",
                        "Maximum",
                        inspection.PhysicalMaximum,
                        inspection.PhysicalMaximumFullPrecision,
                        UnitForDisplay(inspection.Unit)),
                    KnownRow("unit", "Unit", inspection.Unit),
                },
            },
            new MetadataPropertyGroup
            {
                GroupLabel = "Digital range",
                Rows = new[]
                {
                    KnownRow(
                        "dig-min",
                        "Minimum",
                        inspection.DigitalMinimum,
                        isNumeric: true),
                    KnownRow(
                        "dig-max",
                        "Maximum",
                        inspection.DigitalMaximum,
                        isNumeric: true),
                },
            },
            new MetadataPropertyGroup
            {
                GroupLabel = "Acquisition",
                Rows = new[]
                {
                    KnownRow("transducer", "Transducer", inspection.Transducer),
                    KnownRow("prefiltering", "Prefiltering", inspection.Prefiltering),
                },
            },
        };
    }

    /// <summary>
    /// Produces the header line, then one "[GroupLabel]" line per group, followed by
    /// two-space-indented "Label: CopyValue" lines for its rows.
    /// </summary>
    public static string BuildSummary(
        string channelHeader,
        IReadOnlyList<MetadataPropertyGroup> groups)
    {
        var builder = new StringBuilder();
        builder.AppendLine(channelHeader);
        foreach (var group in groups)
        {
            builder.AppendLine($"[{group.GroupLabel}]");
            foreach (var row in group.Rows)
            {
                builder.AppendLine($"  {row.Label}: {row.CopyValue}");
            }
        }

        // AppendLine leaves a trailing newline after the last row; TrimEnd drops it, so the text
        // ends on the last value.
        return builder.ToString().TrimEnd();
    }

    private static MetadataPropertyRow KnownRow(
        string id,
        string label,
        string value,
        bool isNumeric = false)
    {
        // The sentinel "unit not specified" is kept word for word but still counts as unavailable,
        // so a missing unit reads differently from other missing values.
        var unitNotSpecified = value == "unit not specified";
        // A blank value or "Not specified" becomes "Not specified" and marks the row unavailable;
        // any other text passes through unchanged into both display and copy.
        var isUnavailable = string.IsNullOrWhiteSpace(value) || value == "Not specified" || unitNotSpecified;
        var text = unitNotSpecified
            ? "unit not specified"
            : isUnavailable ? "Not specified" : value;
        return new MetadataPropertyRow
        {
            Id = id,
            Label = label,
            DisplayValue = text,
            CopyValue = text,
            IsAvailable = !isUnavailable,
            IsNumeric = isNumeric,
        };
    }

    private static MetadataPropertyRow UnitRow(
        string id,
        string label,
        string value,
        string fullPrecisionValue,
        string unit)
    {
        var isUnavailable = string.IsNullOrWhiteSpace(value) || value == "Not specified";
        var displayNumber = isUnavailable ? "Not specified" : value;
        // The copy text prefers the full-precision string and falls back to the display number
        // when that string is blank, so it can also be "Not specified".
        var copyNumber = string.IsNullOrWhiteSpace(fullPrecisionValue)
            ? displayNumber
            : fullPrecisionValue;
        // For example, value "256", full precision "256.000000" and unit "Hz" give display "256"
        // and copy "256.000000 Hz". An unavailable value gets no unit and leaves Unit null.
        var copyValue = !isUnavailable && unit is { Length: > 0 }
            ? copyNumber + " " + unit
            : copyNumber;
        return new MetadataPropertyRow
        {
            Id = id,
            Label = label,
            DisplayValue = displayNumber,
            CopyValue = copyValue,
            IsAvailable = !isUnavailable,
            Unit = isUnavailable ? null : unit,
            IsNumeric = true,
        };
    }

    private static MetadataPropertyRow AnnotationRow(
        string id,
        bool isAnnotation,
        string? annotationStatus)
    {
        // A non-null status string wins outright; the boolean only decides between the two fixed
        // texts when no status is given. The row always counts as available.
        var text = annotationStatus
            ?? (isAnnotation ? "Yes — annotation channel" : "No");
        return new MetadataPropertyRow
        {
            Id = id,
            Label = "Annotation channel",
            DisplayValue = text,
            CopyValue = text,
            IsAvailable = true,
        };
    }

    /// <summary>
    /// Folds blank, "Not specified" and "unit not specified" into "unit not specified". This gives
    /// the physical minimum and maximum rows a non-empty unit, so an available value copies as,
    /// say, "-3200 unit not specified".
    /// </summary>
    private static string UnitForDisplay(string unit) =>
        string.IsNullOrWhiteSpace(unit) || unit == "Not specified" || unit == "unit not specified"
            ? "unit not specified"
            : unit;
}
