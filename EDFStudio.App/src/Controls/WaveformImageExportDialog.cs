using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EDFStudio.App.Export;

namespace EDFStudio.App.Controls;

/// <summary>
/// Modal dialog for exporting a waveform as an image. Presents a
/// format selector and three resolution presets with a calculated output-pixel
/// dimensions preview. <see cref="OutputWidth"/>,
/// <see cref="OutputHeight"/>, and <see cref="OutputFormat"/> are populated only
/// when the user chooses Export (<c>DialogResult == true</c>).
/// </summary>
public partial class WaveformImageExportDialog : Window
{
    private readonly int _rowCount;

    public WaveformImageExportDialog(int rowCount)
    {
        InitializeComponent();
        _rowCount = rowCount;
        // The Checked event of the default radio fires inside InitializeComponent, before
        // _rowCount is set and while DimensionsText is still null, so the preview is computed here
        // once the row count is known.
        UpdateDimensions();
    }

    /// <summary>Output width in pixels, set only when the dialog confirms.</summary>
    public int OutputWidth { get; private set; }

    /// <summary>Output height in pixels, set only when the dialog confirms.</summary>
    public int OutputHeight { get; private set; }

    /// <summary>Selected image format, set only when the dialog confirms.</summary>
    public WaveformImageFormat OutputFormat { get; private set; }

    /// <summary>
    /// IsChecked is bool?, so each radio is compared with true. If neither High nor Print is
    /// checked, the preset falls back to Standard.
    /// </summary>
    private WaveformImageResolutionPreset SelectedPreset => HighResolutionRadio.IsChecked == true
        ? WaveformImageResolutionPreset.High
        : PrintResolutionRadio.IsChecked == true
            ? WaveformImageResolutionPreset.Print
            : WaveformImageResolutionPreset.Standard;

    private WaveformImageOutputSize ComputeSize() =>
        WaveformImageExportSizing.Calculate(_rowCount, SelectedPreset);

    private void UpdateDimensions()
    {
        if (DimensionsText == null)
        {
            return; // InitializeComponent may run before all controls exist
        }

        var size = ComputeSize();
        DimensionsText.Text = string.Format(CultureInfo.CurrentCulture, "Output: {0:N0} × {1:N0} pixels", size.Width, size.Height);
    }

    private void Resolution_Changed(object sender, RoutedEventArgs e) => UpdateDimensions();

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // The size is recomputed from the current preset at confirm time rather than read back
        // from the preview text.
        var size = ComputeSize();
        OutputWidth = size.Width;
        OutputHeight = size.Height;
        // Index 1 is the JPEG item in the XAML. Any other index, including -1, gives PNG, so
        // reordering the items changes the mapping.
        OutputFormat = FormatBox.SelectedIndex == 1
            ? WaveformImageFormat.Jpeg
            : WaveformImageFormat.Png;
        // Only this path sets the outputs. Cancel uses IsCancel, which leaves them at their
        // defaults.
        DialogResult = true;
    }
}
