namespace EDFStudio.App.ViewModels;

/// <summary>One caption/value row in the Results display table.</summary>
public sealed class MeasurementResultRow
{
    /// <summary>
    /// Without a copyValue, the clipboard gets exactly the displayed text; null label or value
    /// become empty strings.
    /// </summary>
    public MeasurementResultRow(string label, string value, string? copyValue = null, bool isNumeric = false)
    {
        Label = label ?? string.Empty;
        Value = value ?? string.Empty;
        // Set after Value, so a null value falls back to the empty string, not null.
        CopyValue = copyValue ?? Value;
        IsNumeric = isNumeric;
    }

    public string Label { get; }

    /// <summary>Display value as shown in the table.</summary>
    public string Value { get; }

    /// <summary>Value written to the clipboard; may carry higher precision than the display.</summary>
    public string CopyValue { get; }

    public bool IsNumeric { get; }

    /// <summary>Full-precision value for copy / tooltip (alias of <see cref="CopyValue"/>).</summary>
    public string FullPrecisionDescription => CopyValue;
}
