namespace EDFStudio.App.ViewModels;

/// <summary>One titled section of the measurement results, with its rows and an optional note.</summary>
public sealed record MeasurementResultsSection(
    string Title,
    IReadOnlyList<MeasurementResultRow> Rows,
    string? Note = null)
{
    public bool HasRows => Rows.Count > 0;
}
