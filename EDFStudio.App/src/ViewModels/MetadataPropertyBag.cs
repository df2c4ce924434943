using System.Collections.Generic;
using EDFStudio.Core.Edf;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// A single row in the metadata properties pane. Provides display value,
/// clipboard copy value, accessible description, and full-precision info
/// for numeric values. Immutable value object.
/// </summary>
public sealed class MetadataPropertyRow
{
    /// <summary>
    /// Unique identifier for this metadata property, used for deterministic
    /// lookup in tests and for stable row ordering.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Human-readable label for this property row (e.g., "Patient code",
    /// "Sample rate", "Physical maximum"). Shown at left of the property row.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>
    /// Formatted display value shown in the value column.
    /// </summary>
    public required string DisplayValue { get; init; }

    /// <summary>
    /// Numeric unit for this property (e.g., "μV", "mV", "Hz"). Only meaningful for
    /// signal-related numeric properties. Null for text or non-signal properties.
    /// </summary>
    public string? Unit { get; init; }

    /// <summary>
    /// Verbatim text copied to the clipboard.
    /// </summary>
    public required string CopyValue { get; init; }

    /// <summary>
    /// True when this value represents a measured numeric quantity
    /// (rate, count, size, dimension). False for text fields and
    /// status messages.
    /// </summary>
    public bool IsNumeric { get; init; }

    /// <summary>
    /// False when the underlying value was not supplied and the row
    /// is displaying the sentinel ("Not specified").
    /// </summary>
    public bool IsAvailable { get; init; } = true;

    /// <summary>
    /// The display value followed by the unit when one is set; otherwise
    /// the display value unchanged.
    /// </summary>
    public string DisplayValueWithUnit => Unit is { Length: > 0 }
        ? $"{DisplayValue} {Unit}"
        : DisplayValue;

    /// <summary>
    /// Screen-reader text for this row: the visible label, then the exact
    /// displayed value. Derived rather than authored so every consumer
    /// (View, view model, row models) agrees on one representation.
    /// </summary>
    public string AccessibilityDescription => $"{Label}: {DisplayValueWithUnit}";

    /// <summary>
    /// The value produced by copying this row.
    /// </summary>
    public string FullPrecisionDescription => CopyValue;
}

/// <summary>
/// A group of metadata property rows with a section header label.
/// Groups are rendered in the order they appear in
/// <see cref="MetadataViewModel.PropertyGroups"/>.
/// </summary>
public sealed class MetadataPropertyGroup
{
    /// <summary>
    /// Display label for this section (e.g., "Basic Information",
    /// "Channel Specification"). Rendered as a header above the rows
    /// in the properties pane.
    /// </summary>
    public required string GroupLabel { get; init; }

    /// <summary>
    /// Ordered rows within this group.
    /// </summary>
    public required IReadOnlyList<MetadataPropertyRow> Rows { get; init; }
}
