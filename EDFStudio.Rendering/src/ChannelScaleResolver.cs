using System.Collections.Generic;
using EDFStudio.Core.Scale;

namespace EDFStudio.Rendering;

/// <summary>
/// Pure, plot-agnostic resolution of each visible channel's effective vertical
/// range: manual beats automatic, and every automatic member of a compatible
/// unit group (uV, mV) shares one envelope. Keeping this pure lets the
/// WPF-computed ranges be unit-tested without constructing a chart.
/// </summary>
public static class ChannelScaleResolver
{
    /// <summary>One visible channel's plotted samples (display order, not channel-index order).</summary>
    public readonly record struct ChannelSamples(int ChannelIndex, IReadOnlyList<double> Ys);

    /// <summary>
    /// Every visible channel gets an entry: a manual range, a shared group range, or null when it
    /// has no unit group or its group envelope is not a valid range.
    /// </summary>
    public static IReadOnlyDictionary<int, AmplitudeRange?> Resolve(
        ChannelAmplitudeScale scale,
        IReadOnlyList<ChannelSamples> visible)
    {
        ArgumentNullException.ThrowIfNull(scale);
        ArgumentNullException.ThrowIfNull(visible);

        var result = new Dictionary<int, AmplitudeRange?>(visible.Count);
        var groups = new Dictionary<string, List<ChannelSamples>>(StringComparer.Ordinal);

        foreach (var channel in visible)
        {
            var setting = scale.EffectiveSetting(channel.ChannelIndex);
            // A manual mode with no manual range set falls through to automatic grouping.
            if (setting.Mode == AmplitudeScaleMode.Manual && setting.ManualRange is { } manual)
            {
                result[channel.ChannelIndex] = manual;
                continue;
            }

            var groupKey = scale.UnitGroupKey(channel.ChannelIndex);
            if (groupKey is null)
            {
                result[channel.ChannelIndex] = null;
                continue;
            }

            if (!groups.TryGetValue(groupKey, out var members))
            {
                // Members keep display order, so the combined samples follow the order channels
                // were passed in.
                groups[groupKey] = members = [];
            }

            members.Add(channel);
        }

        foreach (var members in groups.Values)
        {
            var combinedYs = new List<double>();
            foreach (var member in members)
            {
                combinedYs.AddRange(member.Ys);
            }

            // One envelope over all members' samples, so every automatic channel of a unit group
            // draws against the same range.
            var (min, max, _, _) = ChannelScaleMapper.ComputeRange(combinedYs);
            AmplitudeRange? groupRange = AmplitudeRange.TryCreate(min, max, out var range) ? range : null;
            foreach (var member in members)
            {
                result[member.ChannelIndex] = groupRange;
            }
        }

        return result;
    }
}
