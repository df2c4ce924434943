namespace EDFStudio.App.ViewModels;

/// <summary>
/// Counts behind the viewport badge: charts built, enabled channels drawn in them, and charts in
/// the vertical viewport.
/// </summary>
public readonly record struct WaveformViewportCountSnapshot(int ChartCount, int EnabledChannels, int InViewport)
{
    public bool HasCharts => ChartCount > 0;

    /// <summary>True when every chart draws exactly one channel.</summary>
    public bool IsOneChartPerChannel => ChartCount == EnabledChannels;
}
