using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Scale;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Controls;

/// <summary>
/// The Amplitude Scale dialog: sets the active chart's scale, or that of the selected, visible or
/// same-unit charts, to automatic or to a manual range, from presets or typed limits, and sets
/// whether channels of one unit share a scale. OK applies; the waveform redraws through the
/// channel table's render request.
/// </summary>
public partial class AmplitudeScaleDialog : Window
{
    private readonly ChannelTableController _channelTable;
    private readonly AmplitudeScaleDialogWorkflow _workflow;
    private readonly ChannelScaleEditor _editor;
    private AmplitudeScaleTarget _target = new([], string.Empty, string.Empty, null, null, false, "No chart.");
    // True while the controls are filled from code, so their change events do nothing.
    private bool _updating = true;

    public AmplitudeScaleDialog(
        RecordingDocument document,
        ChannelTableController channelTable,
        AmplitudeScaleDialogContext context)
    {
        _channelTable = channelTable ?? throw new ArgumentNullException(nameof(channelTable));
        _workflow = new AmplitudeScaleDialogWorkflow(document, context);
        _editor = channelTable.GetScaleEditor(channelTable.Session);
        InitializeComponent();
        TargetText.Text = _editor.IsEnabled
            ? $"Active chart: {_editor.TargetLabel}" + (_editor.HasUnit ? $" ({_editor.Unit})" : string.Empty)
            : _editor.DisabledReason;
        CouplingBox.IsEnabled = _editor.IsEnabled;
        CouplingBox.IsChecked = _editor.Coupling == AmplitudeScaleCoupling.SharedByPhysicalDimension;
        _updating = false;
        ResolveScope();
    }

    private AmplitudeScaleScope Scope => Enum.Parse<AmplitudeScaleScope>((string)((ComboBoxItem)ScopeBox.SelectedItem).Tag);

    private void Scope_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating)
        {
            ResolveScope();
        }
    }

    private void ResolveScope()
    {
        _updating = true;
        _target = _workflow.Resolve(Scope);
        ScopeText.Text = _target.IsValid
            ? $"{_target.Label}, {(string.IsNullOrWhiteSpace(_target.Unit) ? "unit not specified" : _target.Unit)}"
            : _target.Error;
        MaximumUnitText.Text = MinimumUnitText.Text = _target.Unit;
        AutomaticRadio.IsChecked = _target.AllAutomatic;
        ManualRadio.IsChecked = !_target.AllAutomatic;
        // The limits start at the range drawn now, so a manual edit starts from what is seen.
        if ((_target.EffectiveRange ?? _target.AutomaticRange) is { } shown)
        {
            ShowRange(shown);
        }

        foreach (var control in new Control[] { AutomaticRadio, ManualRadio, PresetBox, PresetButton, OkButton })
        {
            control.IsEnabled = _target.IsValid;
        }

        _updating = false;
        UpdateLimitsEnabled();
        ShowError(null);
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        if (!_updating)
        {
            UpdateLimitsEnabled();
        }
    }

    private void UpdateLimitsEnabled()
    {
        MinimumBox.IsEnabled = MaximumBox.IsEnabled = _target.IsValid && ManualRadio.IsChecked == true;
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        var preset = Enum.Parse<AmplitudeScalePreset>((string)((ComboBoxItem)PresetBox.SelectedItem).Tag);
        if (!_workflow.TryPreset(_target, preset, out var range, out var automatic, out var error))
        {
            ShowError(error);
            return;
        }

        AutomaticRadio.IsChecked = automatic;
        ManualRadio.IsChecked = !automatic;
        if (!automatic)
        {
            ShowRange(range);
        }

        ShowError(null);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var session = _channelTable.Session;
        var shared = CouplingBox.IsChecked == true;
        if (_editor.IsEnabled && shared != (_editor.Coupling == AmplitudeScaleCoupling.SharedByPhysicalDimension))
        {
            var coupling = _channelTable.SetScaleCoupling(
                session, shared ? AmplitudeScaleCoupling.SharedByPhysicalDimension : AmplitudeScaleCoupling.Independent);
            if (!coupling.Success)
            {
                ShowError(coupling.Error);
                return;
            }
        }

        // The active chart goes through the channel table, which honours the unit coupling and
        // redraws; the wider scopes set each chart and then ask for one redraw.
        var thisChart = Scope == AmplitudeScaleScope.ThisChart;
        ScaleUpdateResult result;
        if (AutomaticRadio.IsChecked == true)
        {
            result = thisChart ? _channelTable.SetActiveChannelAutomatic(session) : _workflow.ApplyAutomatic(_target);
        }
        else if (TryRead(MinimumBox, out var minimum) && TryRead(MaximumBox, out var maximum))
        {
            result = thisChart ? _channelTable.SetActiveChannelManual(session, minimum, maximum) : _workflow.ApplyManual(_target, minimum, maximum);
        }
        else
        {
            ShowError("Enter the minimum and maximum as numbers.");
            return;
        }

        if (!result.Success)
        {
            ShowError(result.Error);
            return;
        }

        if (!thisChart && result.Changed)
        {
            _channelTable.RequestPresentationRender(session);
        }

        DialogResult = true;
    }

    private void ShowRange(AmplitudeRange range)
    {
        MinimumBox.Text = range.Minimum.ToString("G6", CultureInfo.CurrentCulture);
        MaximumBox.Text = range.Maximum.ToString("G6", CultureInfo.CurrentCulture);
    }

    private static bool TryRead(TextBox box, out double value) =>
        double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? string.Empty;
        ErrorText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
}
