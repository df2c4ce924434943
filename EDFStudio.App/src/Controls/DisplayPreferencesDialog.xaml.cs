/*
 * Shows waveform display preferences in text boxes, combo boxes and check boxes, and builds a new
 * preferences value from them on OK. The constructor normalizes the incoming preferences and fills
 * the controls, and Reset refills them from the defaults. Ok_Click checks the two numeric fields
 * in order and stops at the first failure with a message. Otherwise it reads the combo tags into
 * enums and numbers, normalizes the value, stores it in Result and closes the dialog. Result is
 * assigned only by a successful OK.
 */
using EDFStudio.Rendering;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace EDFStudio.App.Controls;

/// <summary>
/// Modal dialog for editing waveform display preferences.
/// </summary>
public partial class DisplayPreferencesDialog : Window
{
    public DisplayPreferencesDialog(WaveformDisplayPreferences preferences)
    {
        InitializeComponent();
        // A null argument throws before any control is filled.
        Populate((preferences ?? throw new ArgumentNullException(nameof(preferences))).Normalize());
    }

    public WaveformDisplayPreferences Result { get; private set; }

    private void Populate(WaveformDisplayPreferences preferences)
    {
        DefaultDurationText.Text = preferences.DefaultWindowDurationSeconds.ToString("G", CultureInfo.InvariantCulture);
        LabelWidthText.Text = preferences.LabelGutterWidth.ToString("G", CultureInfo.InvariantCulture);
        Select(TimeModeBox, preferences.DefaultTimeDisplayMode.ToString());
        Select(PrecisionBox, preferences.NumericSignificantFigures.ToString(CultureInfo.InvariantCulture));
        Select(DensityBox, preferences.Density.ToString());
        Select(PaletteBox, preferences.SignalPalette.ToString());
        // The wheel setting is a boolean stored in the box as one of two tags, "Amplitude" or
        // "Time".
        Select(WheelBehaviorBox, preferences.WheelControlsAmplitude ? "Amplitude" : "Time");
        AutoFitLabelsCheckBox.IsChecked = preferences.AutoFitLabels;
        ShowSourceNumberCheckBox.IsChecked = preferences.ShowSourceChannelNumber;
        ExpandedToolRailCheckBox.IsChecked = preferences.ExpandedToolRail;
        TracePatternsCheckBox.IsChecked = preferences.DifferentiateTracesByPattern;
    }

    private static void Select(ComboBox box, string tag)
    {
        // Items are matched by Tag with an ordinal comparison. First throws when no item carries
        // the tag, so each value Populate can pass needs a matching tagged item.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().First(item =>
            string.Equals(item.Tag as string, tag, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the selected item's Tag as text, or an empty string when the tag is null. It relies
    /// on every box holding a selected ComboBoxItem, as Populate sets.
    /// </summary>
    private static string SelectedTag(ComboBox box) => ((ComboBoxItem)box.SelectedItem).Tag?.ToString() ?? string.Empty;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ValidationText.Visibility = Visibility.Collapsed;
        // Parsing with the invariant culture reads '.' as the decimal point in every locale,
        // matching how Populate formatted the value. A parse failure, a non-finite number and an
        // out-of-range value all show the same message.
        if (!double.TryParse(DefaultDurationText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var duration) ||
            !double.IsFinite(duration) || duration is < WaveformDisplayPreferences.MinimumDefaultWindowSeconds or > WaveformDisplayPreferences.MaximumDefaultWindowSeconds)
        {
            ShowValidation("Initial duration must be between 0.1 and 3600 seconds.", DefaultDurationText);
            return;
        }

        if (!double.TryParse(LabelWidthText.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var width) ||
            !double.IsFinite(width) || width is < WaveformDisplayPreferences.MinimumLabelGutterWidth or > WaveformDisplayPreferences.MaximumLabelGutterWidth)
        {
            ShowValidation("Label gutter width must be between 72 and 260.", LabelWidthText);
            return;
        }

        // Gutter width, the two label flags and density go through the constructor, and the rest
        // through the initializer. Enum.Parse turns each tag back into its enum member by name.
        Result = new WaveformDisplayPreferences(
            width,
            AutoFitLabelsCheckBox.IsChecked == true,
            ShowSourceNumberCheckBox.IsChecked == true,
            Enum.Parse<WaveformRowDensity>(SelectedTag(DensityBox)))
        {
            DefaultWindowDurationSeconds = duration,
            DefaultTimeDisplayMode = Enum.Parse<WaveformTimeDisplayMode>(SelectedTag(TimeModeBox)),
            NumericSignificantFigures = int.Parse(SelectedTag(PrecisionBox), CultureInfo.InvariantCulture),
            SignalPalette = Enum.Parse<SignalPalettePreference>(SelectedTag(PaletteBox)),
            WheelControlsAmplitude = SelectedTag(WheelBehaviorBox) == "Amplitude",
            ExpandedToolRail = ExpandedToolRailCheckBox.IsChecked == true,
            DifferentiateTracesByPattern = TracePatternsCheckBox.IsChecked == true
        }.Normalize();
        // Setting DialogResult closes the modal window with a true result. The validation returns
        // above leave it unset, so the window stays open.
        DialogResult = true;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Only the controls are refilled, and Result is unchanged until OK succeeds.
        Populate(WaveformDisplayPreferences.Default);
        ValidationText.Visibility = Visibility.Collapsed;
    }

    private void ShowValidation(string message, Control control)
    {
        ValidationText.Text = message;
        ValidationText.Visibility = Visibility.Visible;
        control.Focus();
    }
}
