using EDFStudio.App.Export;
using EDFStudio.App.Services;
using EDFStudio.App.ViewModels;
using EDFStudio.App.Workbench;
using EDFStudio.Core.Edf;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.Controls;

/// <summary>
/// Builds a <see cref="RecordingDocumentView"/> for a document over the workbench's shared
/// services: the reader sessions, the annotation sidecar store, the export coordinators, the
/// session's wheel-zoom mode, the display preferences and the current waveform theme.
/// </summary>
public sealed class RecordingDocumentViewFactory : IRecordingDocumentViewFactory
{
    private readonly IEdfReaderAccess _readers;
    private readonly IUserAnnotationSidecarStore _sidecar;
    private readonly DocumentExportCoordinators _exports;
    private readonly AmplitudeWheelZoomSession _wheelZoom;
    private readonly WaveformDisplayPreferencesService _preferences;
    private readonly Func<WaveformTheme> _currentTheme;

    public RecordingDocumentViewFactory(
        IEdfReaderAccess readers,
        IUserAnnotationSidecarStore sidecar,
        DocumentExportCoordinators exports,
        AmplitudeWheelZoomSession wheelZoom,
        WaveformDisplayPreferencesService preferences,
        Func<WaveformTheme> currentTheme)
    {
        _readers = readers ?? throw new ArgumentNullException(nameof(readers));
        _sidecar = sidecar ?? throw new ArgumentNullException(nameof(sidecar));
        _exports = exports ?? throw new ArgumentNullException(nameof(exports));
        _wheelZoom = wheelZoom ?? throw new ArgumentNullException(nameof(wheelZoom));
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        _currentTheme = currentTheme ?? throw new ArgumentNullException(nameof(currentTheme));
    }

    /// <summary>A new view, which is also the element to put in the document tab.</summary>
    public RecordingDocumentView Create(RecordingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new RecordingDocumentView(
            document,
            _readers,
            new RecordingAnnotations(document, new AnnotationLoader(_readers), _sidecar),
            _exports,
            _wheelZoom,
            _preferences,
            _currentTheme());
    }

    IRecordingDocumentView IRecordingDocumentViewFactory.Create(RecordingDocument document) => Create(document);
}
