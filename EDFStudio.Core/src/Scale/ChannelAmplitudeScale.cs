using System.Collections.Generic;
using EDFStudio.Core.Edf;

namespace EDFStudio.Core.Scale;

/// <summary>
/// Outcome of mutating the shared scale map. Never throws for handled denials so
/// a rejected gesture leaves the displayed range untouched.
/// </summary>
public sealed class ScaleUpdateResult
{
    private ScaleUpdateResult(bool success, bool changed, string? error)
    {
        Success = success;
        Changed = changed;
        Error = error;
    }

    public bool Success { get; }

    /// <summary>True only when stored state changed (redundant writes return false).</summary>
    public bool Changed { get; }

    public string? Error { get; }

    public static ScaleUpdateResult Ok(bool changed) => new(true, changed, null);

    public static ScaleUpdateResult Fail(string error) => new(false, false, error);
}

/// <summary>
/// Per-channel automatic/manual scale state plus correctly-keyed shared groups
/// and a monotonically increasing revision for cache keys.
/// </summary>
public sealed class ChannelAmplitudeScale
{
    private readonly Dictionary<int, ChannelScaleSetting> _channel = new();
    private readonly Dictionary<string, ChannelScaleSetting> _group = new();
    private readonly Dictionary<int, string?> _unitKey = new();
    private readonly HashSet<int> _scalable = new();

    /// <summary>
    /// Seeds every non-annotation channel as scalable and automatic, keyed by
    /// the channel's own index and normalized unit.
    /// </summary>
    public ChannelAmplitudeScale(IReadOnlyList<ChannelMetadata> channels)
    {
        System.ArgumentNullException.ThrowIfNull(channels);

        foreach (ChannelMetadata channel in channels)
        {
            if (!channel.IsAnnotation)
            {
                _scalable.Add(channel.Index);
                _channel[channel.Index] = ChannelScaleSetting.Automatic;
                // The unit key is normalized once here, so " uV" and "uv" share a group. A blank
                // unit becomes null, and such a channel never joins a shared group.
                _unitKey[channel.Index] = Normalize(channel.PhysicalDimension);
            }
        }
    }

    /// <summary>
    /// Seeds <paramref name="channelCount"/> scalable, automatic channels with
    /// no known unit.
    /// </summary>
    public ChannelAmplitudeScale(int channelCount)
    {
        // Channels seeded this way have null unit keys, so they always resolve to their
        // per-channel setting, even under shared coupling.
        if (channelCount < 0)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(channelCount),
                channelCount,
                "Channel count cannot be negative.");
        }

        for (int i = 0; i < channelCount; i++)
        {
            _scalable.Add(i);
            _channel[i] = ChannelScaleSetting.Automatic;
            _unitKey[i] = null;
        }
    }

    public AmplitudeScaleCoupling Coupling { get; private set; }

    public bool IsScalable(int index) => _scalable.Contains(index);

    /// <summary>
    /// Per-channel setting, automatic when none is stored.
    /// </summary>
    public ChannelScaleSetting GetChannelSetting(int index) =>
        _channel.TryGetValue(index, out ChannelScaleSetting setting)
            ? setting
            : ChannelScaleSetting.Automatic;

    public ChannelScaleSetting GetGroupSetting(string unit)
    {
        string? key = Normalize(unit);
        return key is not null && _group.TryGetValue(key, out ChannelScaleSetting setting)
            ? setting
            : ChannelScaleSetting.Automatic;
    }

    /// <summary>
    /// Normalized unit key for group lookup, or <c>null</c> when scales are not
    /// shared by unit or the channel has no known unit (there is deliberately no
    /// "unknown unit" group).
    /// </summary>
    public string? UnitGroupKey(int index)
    {
        return Coupling == AmplitudeScaleCoupling.SharedByPhysicalDimension
            && _unitKey.TryGetValue(index, out string? key)
            && key is not null
                ? key
                : null;
    }

    public ChannelScaleSetting EffectiveSetting(int index)
    {
        // Under shared coupling a channel with a known unit reads the group setting, and its own
        // stored setting is ignored though kept. A group never set reads as automatic.
        if (Coupling == AmplitudeScaleCoupling.SharedByPhysicalDimension
            && _unitKey.TryGetValue(index, out string? key)
            && key is not null)
        {
            return GetGroupSetting(key);
        }

        return GetChannelSetting(index);
    }

    public AmplitudeScaleMode EffectiveMode(int index) => EffectiveSetting(index).Mode;

    public AmplitudeRange? EffectiveManualRange(int index) => EffectiveSetting(index).ManualRange;

    /// <summary>
    /// Monotonically increasing key included in render cache keys. Changes only
    /// when rendered scaling inputs change.
    /// </summary>
    public long Revision { get; private set; }

    public ScaleUpdateResult SetCoupling(AmplitudeScaleCoupling coupling)
    {
        if (Coupling == coupling)
        {
            return ScaleUpdateResult.Ok(changed: false);
        }

        Coupling = coupling;
        // Revision changes only on a real change, so a repeated request leaves render cache keys
        // valid.
        Revision++;
        return ScaleUpdateResult.Ok(changed: true);
    }

    public ScaleUpdateResult SetChannelAutomatic(int index)
    {
        if (!IsScalable(index))
        {
            return ScaleUpdateResult.Fail("Channel cannot carry scale state.");
        }

        return Assign(_channel, index, ChannelScaleSetting.Automatic);
    }

    public ScaleUpdateResult SetChannelManual(int index, double minimum, double maximum)
    {
        if (!IsScalable(index))
        {
            return ScaleUpdateResult.Fail("Channel cannot carry scale state.");
        }

        if (!AmplitudeRange.TryCreate(minimum, maximum, out AmplitudeRange range))
        {
            return ScaleUpdateResult.Fail(
                "Manual range must be finite with minimum strictly less than maximum.");
        }

        return Assign(_channel, index, ChannelScaleSetting.Manual(range));
    }

    /// <summary>
    /// Group settings can be stored for a unit no channel carries; they take effect only when some
    /// channel's normalized unit matches.
    /// </summary>
    public ScaleUpdateResult SetGroupAutomatic(string unit)
    {
        string? key = Normalize(unit);
        if (key is null)
        {
            return ScaleUpdateResult.Fail("A shared scale requires a known physical unit.");
        }

        return Assign(_group, key, ChannelScaleSetting.Automatic);
    }

    public ScaleUpdateResult SetGroupManual(string unit, double minimum, double maximum)
    {
        string? key = Normalize(unit);
        if (key is null)
        {
            return ScaleUpdateResult.Fail("A shared scale requires a known physical unit.");
        }

        if (!AmplitudeRange.TryCreate(minimum, maximum, out AmplitudeRange range))
        {
            return ScaleUpdateResult.Fail(
                "Manual range must be finite with minimum strictly less than maximum.");
        }

        return Assign(_group, key, ChannelScaleSetting.Manual(range));
    }

    private ScaleUpdateResult Assign<TKey>(
        Dictionary<TKey, ChannelScaleSetting> map,
        TKey key,
        ChannelScaleSetting setting)
        where TKey : notnull
    {
        // Equality uses the setting's own Equals, so re-assigning an identical manual range counts
        // as no change and does not bump Revision.
        if (map.TryGetValue(key, out ChannelScaleSetting existing) && existing.Equals(setting))
        {
            return ScaleUpdateResult.Ok(changed: false);
        }

        map[key] = setting;
        Revision++;
        return ScaleUpdateResult.Ok(changed: true);
    }

    /// <summary>
    /// Trimming and lowercasing with invariant culture makes the same key on every machine's
    /// culture; null or whitespace means no known unit.
    /// </summary>
    private static string? Normalize(string? unit) =>
        string.IsNullOrWhiteSpace(unit) ? null : unit.Trim().ToLowerInvariant();
}
