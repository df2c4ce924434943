/*
 * Classifies the state behind each auxiliary pane (annotations, measurements, frequency analysis)
 * into one shared AuxiliaryPaneContentKind, then turns that kind into visibility flags. Callers
 * first pick the Classify method for their pane. They then pass the resulting kind to Create,
 * together with whether any inspectable content exists. Every member is static and stateless, so
 * repeated calls with the same inputs give the same presentation.
 */
namespace EDFStudio.App.ViewModels;

/// <summary>A measurement state exposes copyable rows or has a presentable absence, error, or in-flight computation.</summary>
public static class AuxiliaryPanePresentationPolicy
{
    public static AuxiliaryPanePresentation Create(
        AuxiliaryPaneContentKind kind,
        bool hasInspectableContent)
    {
        var isPopulated = kind == AuxiliaryPaneContentKind.Populated;

        // The empty state follows only hasInspectableContent, not kind, so Loading with no content
        // shows both progress and the empty state. The list and copy command need both Populated
        // and content; Populated with no content shows only the empty state.
        return new AuxiliaryPanePresentation(
            kind,
            hasInspectableContent,
            ShowsEmptyState: !hasInspectableContent,
            ShowsInspectionList: isPopulated && hasInspectableContent,
            ShowsCopyCommand: isPopulated && hasInspectableContent,
            ShowsProgress: kind == AuxiliaryPaneContentKind.Loading);
    }

    /// <summary>Annotations are loaded lazily; this baseline cannot imply an unloaded or failed state is empty.</summary>
    public static AuxiliaryPaneContentKind ClassifyAnnotations(
        bool hasDocument,
        bool isLoaded,
        int sourceItemCount,
        DocumentLongOperationStateKind operationKind)
    {
        // A missing document wins over every operation state, so a leftover Failed operation still
        // classifies as Empty.
        if (!hasDocument)
        {
            return AuxiliaryPaneContentKind.Empty;
        }

        // Operation state is checked before isLoaded and the count, so Running with 5 loaded items
        // is still Loading. An unloaded pane with no operation is Loading, never Empty.
        return operationKind switch
        {
            DocumentLongOperationStateKind.Running or DocumentLongOperationStateKind.Cancelling
                => AuxiliaryPaneContentKind.Loading,
            DocumentLongOperationStateKind.Failed => AuxiliaryPaneContentKind.Error,
            DocumentLongOperationStateKind.Cancelled => AuxiliaryPaneContentKind.Unavailable,
            _ when !isLoaded => AuxiliaryPaneContentKind.Loading,
            _ when sourceItemCount > 0 => AuxiliaryPaneContentKind.Populated,
            _ => AuxiliaryPaneContentKind.Empty
        };
    }

    public static AuxiliaryPaneContentKind ClassifyMeasurements(MeasurementResultsState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // A document with no content at all is Empty before any part's kind is inspected.
        if (!state.HasDocument || !state.HasAnyContent)
        {
            return AuxiliaryPaneContentKind.Empty;
        }

        // Any copyable row makes the pane Populated, even when other parts are still waiting or
        // have errors.
        if (state.HasCopyableContent)
        {
            return AuxiliaryPaneContentKind.Populated;
        }

        // Waiting is checked before errors, so a loading instant value next to a failed region
        // statistic classifies as Loading.
        var waiting = state.Instant.Kind == InstantValueKind.Loading
            || state.TimeDelta.Kind == TimeDeltaKind.Waiting
            || state.AmplitudeDelta.Kind is AmplitudeDeltaKind.Waiting or AmplitudeDeltaKind.Loading
            || state.RegionStatistics.Kind == RegionStatisticsKind.Loading;

        if (waiting)
        {
            return AuxiliaryPaneContentKind.Loading;
        }

        if (state.Instant.Kind == InstantValueKind.Error
            || state.RegionStatistics.Kind == RegionStatisticsKind.Error)
        {
            return AuxiliaryPaneContentKind.Error;
        }

        // Reached when content exists but nothing is copyable, waiting or in error.
        return AuxiliaryPaneContentKind.Unavailable;
    }

    public static AuxiliaryPaneContentKind ClassifyFrequency(FrequencyAnalysisState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Any kind not listed here falls to Empty.
        return state.Kind switch
        {
            FrequencyAnalysisKind.Loading => AuxiliaryPaneContentKind.Loading,
            FrequencyAnalysisKind.Resolved => AuxiliaryPaneContentKind.Populated,
            FrequencyAnalysisKind.Unavailable => AuxiliaryPaneContentKind.Unavailable,
            FrequencyAnalysisKind.Error => AuxiliaryPaneContentKind.Error,
            _ => AuxiliaryPaneContentKind.Empty
        };
    }
}
