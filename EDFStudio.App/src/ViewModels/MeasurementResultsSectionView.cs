using System;
using System.Collections.Generic;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// One inspectable row in the bound measurement-results collection. Numeric
/// values are displayed readably while CopyValue keeps full double precision;
/// the accessible name is <c>"&lt;Section&gt;, &lt;row property&gt;: &lt;value&gt;"</c>
/// and FullPrecisionDescription explains what copy produces.
/// </summary>
public sealed class MeasurementResultsSectionView
{
    public MeasurementResultsSectionView(
        string section,
        string property,
        string value,
        string? copyValue = null,
        bool isNumeric = false)
    {
        // Null arguments become empty strings, so AccessibleName and the bound text never hold
        // null.
        Section = section ?? string.Empty;
        Property = property ?? string.Empty;
        Value = value ?? string.Empty;
        // When no copy value is given, copying gives the displayed text, which is what note rows
        // need.
        CopyValue = copyValue ?? Value;
        IsNumeric = isNumeric;
    }

    public string Section { get; }

    public string Property { get; }

    /// <summary>The human readable value shown in the panel (rounded).</summary>
    public string Value { get; }

    /// <summary>Full numerical precision used by the summary/TSV copy paths.</summary>
    public string CopyValue { get; }

    /// <summary>True when the row is a measured quantity (vs status/note text).</summary>
    public bool IsNumeric { get; }

    /// <summary>Explains what activating copy produces for this row.</summary>
    public string FullPrecisionDescription => CopyValue;

    /// <summary>
    /// The accessible name: "&lt;Section&gt;, &lt;row&gt;: &lt;value&gt;". Combines the
    /// structured region/status context with the computed result value.
    /// </summary>
    public string AccessibleName => $"{Section}, {Property}: {Value}";

    /// <summary>
    /// Builds the bound view collection from the deterministic section model
    /// (a section's note becomes an extra non-numeric "Status" row).
    /// </summary>
    public static IReadOnlyList<MeasurementResultsSectionView> From(
        IReadOnlyList<MeasurementResultsSection> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        var rows = new List<MeasurementResultsSectionView>();
        foreach (MeasurementResultsSection section in sections)
        {
            // Row order follows the section order and then the row order, with the note after the
            // rows, so the bound list matches the summary text.
            foreach (MeasurementResultRow row in section.Rows)
            {
                rows.Add(new MeasurementResultsSectionView(
                    section.Title, row.Label, row.Value, row.CopyValue, row.IsNumeric));
            }
            // Whitespace-only notes are skipped here, while the summary text still prints any note
            // that is not empty.
            if (!string.IsNullOrWhiteSpace(section.Note))
            {
                // Note rows use the constructor defaults, so they are non-numeric and copy the
                // note text unchanged.
                rows.Add(new MeasurementResultsSectionView(section.Title, "Status", section.Note!));
            }
        }
        return rows;
    }
}
