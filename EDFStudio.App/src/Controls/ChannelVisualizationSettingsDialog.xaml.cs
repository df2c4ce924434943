/*
 * A modal WPF dialog that edits one channel's visualization style through a
 * ChannelVisualizationSettingsModel bound as DataContext. On load it passes theme colors to the
 * model's preview and focuses the display-type combo. OK asks the model to build a style and
 * closes only if that succeeds, while Cancel and Escape clear SelectedStyle and close. A WinForms
 * color picker, owned by this window's handle, writes its choice back to the model as hex text.
 */
using System.Windows;
using System.Windows.Input;
using EDFStudio.App.ViewModels;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.Controls;

public partial class ChannelVisualizationSettingsDialog : Window
{
    /// <summary>
    /// All editable state lives in the model; the handlers below only call into it.
    /// </summary>
    private readonly ChannelVisualizationSettingsModel _model;

    public ChannelVisualizationSettingsDialog(string channelLabel, ChannelVisualizationStyle currentStyle)
    {
        InitializeComponent();

        _model = new ChannelVisualizationSettingsModel(channelLabel, currentStyle);
        DataContext = _model;
        Title = $"Channel settings — {channelLabel}";
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Set only when OK succeeds, so callers should read it after ShowDialog returns true.
    /// </summary>
    public ChannelVisualizationStyle? SelectedStyle { get; private set; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Both resources must resolve to a Color; if either is missing, SetPreviewColors is not
        // called.
        if (TryFindResource("Signal.Blue") is System.Windows.Media.Color signalColor &&
            TryFindResource("Waveform.Background") is System.Windows.Media.Color backgroundColor)
        {
            _model.SetPreviewColors(
                ChannelTraceColor.Custom(signalColor.R, signalColor.G, signalColor.B),
                ChannelTraceColor.Custom(backgroundColor.R, backgroundColor.G, backgroundColor.B));
        }

        DisplayTypeCombo.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // If the model rejects the input, the dialog stays open and DialogResult is left unset.
        if (!_model.TryCreateStyle(out var style))
        {
            return;
        }

        SelectedStyle = style;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedStyle = null;
        DialogResult = false;
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        _model.ResetToDefault();
    }

    private void ChooseCustomColorButton_Click(object sender, RoutedEventArgs e)
    {
        // Unparseable text starts the picker at RGB 37, 99, 235.
        var currentColor = ChannelVisualizationSettingsModel.TryParseHexColor(_model.CustomColorText, out var parsed)
            ? System.Drawing.Color.FromArgb((int)parsed.Red, (int)parsed.Green, (int)parsed.Blue)
            : System.Drawing.Color.FromArgb(37, 99, 235);

        using var dialog = new System.Windows.Forms.ColorDialog
        {
            AnyColor = true,
            FullOpen = true,
            SolidColorOnly = true,
            Color = currentColor
        };

        // The handle makes the WinForms dialog modal over this WPF window.
        var owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (dialog.ShowDialog(new NativeWindowOwner(owner)) != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        // Formats the color as uppercase #RRGGBB, for example R=37, G=99, B=235 becomes "#2563EB".
        _model.CustomColorText = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
    }

    private void Dialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        SelectedStyle = null;
        DialogResult = false;
        // Marking the key handled stops Escape from reaching other handlers once the dialog
        // closes.
        e.Handled = true;
    }

    /// <summary>
    /// Wraps a raw window handle as the IWin32Window owner that ColorDialog.ShowDialog expects.
    /// </summary>
    private sealed class NativeWindowOwner : System.Windows.Forms.IWin32Window
    {
        public NativeWindowOwner(nint handle)
        {
            Handle = handle;
        }

        public nint Handle { get; }
    }
}
