/*
 * Holds an immutable snapshot of the amplitude-scale settings for one target, created only through
 * Disabled or Enabled. A disabled snapshot carries a reason plus fixed defaults: empty label and
 * unit, shared-by-dimension coupling, automatic mode, no manual range and IsShared false.
 */
using EDFStudio.Core.Scale;

namespace EDFStudio.App.ViewModels;

public sealed class ChannelScaleEditor
{
    private ChannelScaleEditor(
        bool isEnabled,
        string? disabledReason,
        string targetLabel,
        string unit,
        AmplitudeScaleCoupling coupling,
        AmplitudeScaleMode mode,
        AmplitudeRange? manualRange,
        bool isShared)
    {
        IsEnabled = isEnabled;
        DisabledReason = disabledReason;
        TargetLabel = targetLabel;
        Unit = unit;
        Coupling = coupling;
        Mode = mode;
        ManualRange = manualRange;
        IsShared = isShared;
    }

    public bool IsEnabled { get; }
    public string? DisabledReason { get; }
    public string TargetLabel { get; }
    public string Unit { get; }
    public AmplitudeScaleCoupling Coupling { get; }
    public AmplitudeScaleMode Mode { get; }
    public AmplitudeRange? ManualRange { get; }
    public bool IsShared { get; }
    /// <summary>
    /// Whitespace also counts as no unit, so a unit of " " gives false, as does the empty unit of a
    /// disabled editor.
    /// </summary>
    public bool HasUnit => !string.IsNullOrWhiteSpace(Unit);

    /// <summary>
    /// The coupling, mode, range and sharing values here are defaults, not read from any channel.
    /// </summary>
    internal static ChannelScaleEditor Disabled(string reason) => new(
        false, reason, string.Empty, string.Empty, AmplitudeScaleCoupling.SharedByPhysicalDimension, AmplitudeScaleMode.Automatic, null, false);

    /// <summary>
    /// DisabledReason is always null on this path, and ManualRange may still be null.
    /// </summary>
    internal static ChannelScaleEditor Enabled(
        string targetLabel,
        string unit,
        AmplitudeScaleCoupling coupling,
        AmplitudeScaleMode mode,
        AmplitudeRange? manualRange,
        bool isShared) => new(
            true, null, targetLabel, unit, coupling, mode, manualRange, isShared);
}
