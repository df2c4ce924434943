/*
 * Immutable description of one stacked row: its traces, optional group label, active-member state
 * and scale setting. Visibility, grouping and scale policy are derived from the trace count.
 */
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;

namespace EDFStudio.Rendering;

public sealed class WaveformPresentationRow
{
    internal WaveformPresentationRow(
        PresentationItemId id,
        IReadOnlyList<WaveformTraceReference> traces,
        string? groupLabel,
        bool containsActiveMember,
        PresentationItemId? activeMemberId,
        ChannelScaleSetting scaleSetting,
        bool isCanonicalStandalone)
    {
        Id = id;
        Traces = traces;
        GroupLabel = groupLabel;
        ContainsActiveMember = containsActiveMember;
        ActiveMemberId = activeMemberId;
        ScaleSetting = scaleSetting;
        IsCanonicalStandalone = isCanonicalStandalone;
    }

    public PresentationItemId Id { get; }

    public IReadOnlyList<WaveformTraceReference> Traces { get; }

    /// <summary>
    /// A row with no traces is hidden; one trace makes a standalone row, and two or more make a
    /// group.
    /// </summary>
    public bool IsVisible => Traces.Count > 0;

    public bool IsGroup => Traces.Count > 1;

    public string? GroupLabel { get; }

    public bool ContainsActiveMember { get; }

    public PresentationItemId? ActiveMemberId { get; }

    public ChannelScaleSetting ScaleSetting { get; }

    public bool IsCanonicalStandalone { get; }

    /// <summary>
    /// Groups share a compatible-unit scale; rows with zero or one trace use the source scale.
    /// </summary>
    public WaveformScalePolicy ScalePolicy => IsGroup
        ? WaveformScalePolicy.SharedCompatibleUnit
        : WaveformScalePolicy.Source;
}
