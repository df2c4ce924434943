using System;

namespace EDFStudio.Core.Scale;

/// <summary>
/// How one channel's vertical display scale is chosen. The default is
/// <see cref="AmplitudeScaleMode.Automatic"/>.
/// </summary>
public sealed class ChannelScaleSetting : IEquatable<ChannelScaleSetting>
{
    /// <summary>Scale the channel automatically from its visible data.</summary>
    public static ChannelScaleSetting Automatic { get; } = new(AmplitudeScaleMode.Automatic, null);

    /// <summary>
    /// Private, so a Manual setting always carries a range and Automatic never does; Automatic is
    /// one shared instance.
    /// </summary>
    private ChannelScaleSetting(AmplitudeScaleMode mode, AmplitudeRange? manualRange)
    {
        Mode = mode;
        ManualRange = manualRange;
    }

    public AmplitudeScaleMode Mode { get; }

    /// <summary>The user-chosen range, or <c>null</c> when <see cref="Mode"/> is automatic.</summary>
    public AmplitudeRange? ManualRange { get; }

    /// <summary>Uses a manually chosen range, kept independently of the channel.</summary>
    public static ChannelScaleSetting Manual(AmplitudeRange range) =>
        new(AmplitudeScaleMode.Manual, range);

    /// <summary>
    /// ManualRange compares its bounds by value, so two Manual settings built from equal ranges are
    /// equal. The == operator is not overloaded and still compares references.
    /// </summary>
    public bool Equals(ChannelScaleSetting? other) =>
        other is not null && Mode == other.Mode && Nullable.Equals(ManualRange, other.ManualRange);

    public override bool Equals(object? obj) => Equals(obj as ChannelScaleSetting);

    public override int GetHashCode() => HashCode.Combine(Mode, ManualRange);

    public override string ToString() =>
        Mode == AmplitudeScaleMode.Manual ? $"Manual {ManualRange}" : "Auto";
}
