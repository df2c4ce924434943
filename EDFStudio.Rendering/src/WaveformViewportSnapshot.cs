/*
 * Holds the rows, time window and theme for one viewport render. RowCount counts only rows that
 * have series, while the provenance gathers series from every row.
 */
namespace EDFStudio.Rendering;

public sealed record WaveformViewportSnapshot(IReadOnlyList<WaveformPresentationSeriesRow> Rows, double StartSeconds, double EndSeconds, WaveformTheme Theme)
{
    public int RowCount => Rows.Count(static row => row.Series.Count > 0);
    public WaveformViewportProvenance RenderingProvenance => WaveformViewportProvenance.FromSeries(Rows.SelectMany(static row => row.Series));
    public WaveformTimeAxisContext TimeAxis { get; init; } = WaveformTimeAxisContext.Elapsed;
    public bool DifferentiateTracesByPattern { get; init; }
}
