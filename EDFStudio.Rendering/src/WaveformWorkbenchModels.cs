/*
 * Shared vocabulary for the waveform workbench. Enumerations cover rendering, time display,
 * interaction, navigation, scaling, density, calibration, annotations, palettes, spectrum scale
 * and timestamp parsing. Three interfaces divide the work into loading visible series, reporting
 * render progress to a sink, and background prefetching.
 */
using EDFStudio.Core.Signals;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

public enum WaveformRenderingMethod
{
    RawSamples,
    MinMaxEnvelope
}

public enum WaveformTimeDisplayMode
{
    /// <summary>
    /// The image exporter treats ActiveChannelSamples specially, labelling the axis with a sample
    /// index and its basis label, while the other modes show their ModeLabel.
    /// </summary>
    Elapsed,
    Absolute,
    ActiveChannelSamples
}

public enum WaveformInteractionMode
{
    Navigate,
    MeasurePoint,
    MeasureTwoPoint,
    MeasureRegion
}

public enum NavigationShortcut
{
    None,
    ZoomIn,
    ZoomOut,
    PanLeft,
    PanRight,
    PageBack,
    PageForward,
    JumpStart,
    JumpEnd,
    FocusExactTime
}

public enum WaveformScalePolicy
{
    Source,
    SharedCompatibleUnit
}

public enum ChannelScaleMode
{
    AutomaticIndependent
}

public enum WaveformRowDensity
{
    Compact,
    Normal,
    Detailed,
    FitAll
}

public enum ChartCalibrationState
{
    Automatic,
    Manual,
    SharedByUnit
}

public enum AnnotationOverlayMode
{
    Hidden,
    Markers,
    MarkersAndLabels
}

public enum SignalPalettePreference
{
    Theme,
    ColorVisionSafe,
    Monochrome
}

public enum SpectrumYScale
{
    Linear,
    Logarithmic
}

/// <summary>
/// None stands for a successful parse; the other values say why parsing failed.
/// </summary>
public enum TimestampParseError
{
    None,
    Empty,
    Malformed,
    Negative,
    NotFinite
}

public interface IVisibleWaveformLoader
{
    Task<IReadOnlyList<WaveformSeries>> PrepareAsync(
        RecordingDocument document,
        WaveformTheme theme,
        int? pointBudget = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload also takes a VisibleSignalRequest, while the first one works from the document
    /// and theme alone.
    /// </summary>
    Task<IReadOnlyList<WaveformSeries>> PrepareAsync(
        VisibleSignalRequest request,
        RecordingDocument document,
        WaveformTheme theme,
        int? pointBudget = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Every callback carries the WaveformRenderRequest it belongs to, which lets the sink match
/// updates and failures to a particular render.
/// </summary>
public interface IWaveformRenderSink
{
    void ShowPreparing(WaveformRenderRequest request);

    void ApplySeries(
        WaveformRenderRequest request,
        IReadOnlyList<WaveformSeries> series);

    void ShowFailure(WaveformRenderRequest request, Exception error);
}

public interface IWaveformPrefetcher
{
    Task PrefetchAsync(
        WaveformPrefetchRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancellation is addressed by document id alone, not by a single prefetch request.
    /// </summary>
    void Cancel(RecordingDocumentId documentId);
}
