using System;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// The complete, read-only measurement panel model for one document snapshot:
/// an instant value, a complete two-point selection (time and/or amplitude
/// delta) and loaded region statistics. Built without file I/O so tests can
/// construct any branch. The three value materials are independent, so
/// callers normally assemble this from the cached materials below
/// (see <see cref="MeasurementResultsViewModel"/>).
/// </summary>
public sealed class MeasurementResultsState
{
    /// <summary>
    /// Private so every state comes from Empty or For, which enforce that a document carries an id
    /// and that no text or material is null.
    /// </summary>
    private MeasurementResultsState(
        bool hasDocument, RecordingDocumentId? documentId, string fileName, string filePath,
        InstantValueState instant, TimeDeltaState timeDelta, AmplitudeDeltaState amplitudeDelta,
        RegionStatisticsState regionStatistics, int twoPointChannelIndex, string twoPointChannelLabel)
    {
        HasDocument = hasDocument;
        DocumentId = documentId;
        FileName = fileName;
        FilePath = filePath;
        Instant = instant;
        TimeDelta = timeDelta;
        AmplitudeDelta = amplitudeDelta;
        RegionStatistics = regionStatistics;
        TwoPointChannelIndex = twoPointChannelIndex;
        TwoPointChannelLabel = twoPointChannelLabel;
    }

    /// <summary>The "no file is open" state.</summary>
    public static readonly MeasurementResultsState Empty = new(
        false, null, string.Empty, string.Empty,
        InstantValueState.Empty, TimeDeltaState.Empty, AmplitudeDeltaState.Empty,
        RegionStatisticsState.Empty, -1, string.Empty);

    public bool HasDocument { get; }

    public RecordingDocumentId? DocumentId { get; }

    public string FileName { get; }

    public string FilePath { get; }

    public InstantValueState Instant { get; }

    public TimeDeltaState TimeDelta { get; }

    public AmplitudeDeltaState AmplitudeDelta { get; }

    public RegionStatisticsState RegionStatistics { get; }

    /// <summary>Stable index of the channel shared by a two-point context, or -1.</summary>
    public int TwoPointChannelIndex { get; }

    /// <summary>
    /// Empty when no two-point channel label is known; For turns null into an empty string.
    /// </summary>
    public string TwoPointChannelLabel { get; }

    /// <summary>
    /// Assembles a document-scoped state from the three independent material
    /// caches (null materials fall back to their "none" defaults).
    /// </summary>
    public static MeasurementResultsState For(
        RecordingDocumentId documentId,
        string fileName,
        string filePath,
        InstantValueState? instant,
        TimeDeltaState? timeDelta,
        AmplitudeDeltaState? amplitudeDelta,
        RegionStatisticsState? regionStatistics,
        int twoPointChannelIndex,
        string twoPointChannelLabel)
    {
        // A state built through For always counts as having a document, so HasDocument is false
        // only for Empty.
        ArgumentNullException.ThrowIfNull(documentId);
        return new MeasurementResultsState(
            true,
            documentId,
            fileName ?? string.Empty,
            filePath ?? string.Empty,
            instant ?? InstantValueState.Empty,
            timeDelta ?? TimeDeltaState.Empty,
            amplitudeDelta ?? AmplitudeDeltaState.Empty,
            regionStatistics ?? RegionStatisticsState.Empty,
            twoPointChannelIndex,
            twoPointChannelLabel ?? string.Empty);
    }

    /// <summary>True when at least one result is complete and copyable.</summary>
    public bool HasCopyableContent =>
        Instant.Kind == InstantValueKind.Resolved ||
        TimeDelta.Kind == TimeDeltaKind.Resolved ||
        AmplitudeDelta.Kind == AmplitudeDeltaKind.Resolved ||
        RegionStatistics.Kind == RegionStatisticsKind.Resolved;

    /// <summary>True when there is anything worth showing in the panel.</summary>
    public bool HasAnyContent =>
        HasDocument &&
        (Instant.HasContent || TimeDelta.HasContent ||
         AmplitudeDelta.HasContent || RegionStatistics.HasContent);
}
