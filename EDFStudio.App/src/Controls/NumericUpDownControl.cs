using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace EDFStudio.App.Controls;

/// <summary>
/// A number box with up and down buttons: typing a number sets <see cref="Value"/> at once,
/// the buttons and the Up/Down keys step it by <see cref="Increment"/>, and the value stays within
/// <see cref="Minimum"/> and <see cref="Maximum"/>.
/// </summary>
public sealed class NumericUpDownControl : UserControl
{
    /// <summary>
    /// Value binds two-way by default. Changes made here through SetCurrentValue keep any binding
    /// in place instead of replacing it with a local value.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value),
        typeof(double),
        typeof(NumericUpDownControl),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumericUpDownControl), new PropertyMetadata(double.MinValue));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumericUpDownControl), new PropertyMetadata(double.MaxValue));

    public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
        nameof(Increment), typeof(double), typeof(NumericUpDownControl), new PropertyMetadata(1d));

    private readonly TextBox _text = new() { VerticalContentAlignment = VerticalAlignment.Center };
    private bool _typing;

    public NumericUpDownControl()
    {
        // The buttons are not focusable, so clicking one leaves keyboard focus in the text box.
        // Holding a RepeatButton repeats Click, so the value keeps stepping.
        var up = new RepeatButton { Content = "\u25B4", Padding = new Thickness(4, 0, 4, 0), Focusable = false };
        var down = new RepeatButton { Content = "\u25BE", Padding = new Thickness(4, 0, 4, 0), Focusable = false };
        up.Click += (_, _) => Step(1);
        down.Click += (_, _) => Step(-1);
        var buttons = new UniformGrid { Rows = 2, Columns = 1 };
        buttons.Children.Add(up);
        buttons.Children.Add(down);
        var layout = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        layout.Children.Add(buttons);
        layout.Children.Add(_text);
        Content = layout;

        _text.TextChanged += (_, _) => CommitText();
        // Leaving the box shows the value actually kept, e.g. the clamped one.
        _text.LostKeyboardFocus += (_, _) => ShowValue();
        _text.PreviewKeyDown += OnPreviewKeyDown;
        ShowValue();
    }

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }

    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

    public double Increment { get => (double)GetValue(IncrementProperty); set => SetValue(IncrementProperty, value); }

    private static void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var control = (NumericUpDownControl)sender;
        // Text being typed is not rewritten under the caret.
        if (!control._typing)
        {
            control.ShowValue();
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Up or Key.Down)
        {
            Step(e.Key == Key.Up ? 1 : -1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The step is clamped. With Value 9.5, Increment 1 and Maximum 10, Up gives 10, not 10.5.
    /// </summary>
    private void Step(int direction) => SetCurrentValue(ValueProperty, Clamp(Value + (direction * Increment)));

    private void CommitText()
    {
        // Only invariant-culture text is accepted. "1.5" and "1e3" parse, but "1,5" does not,
        // because NumberStyles.Float allows no group separators. Partial entries such as "" or "-"
        // fail and leave Value as it was. IsFinite rejects "NaN" and "Infinity".
        if (!double.TryParse(_text.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var typed) || !double.IsFinite(typed))
        {
            return;
        }

        // While the flag is set, the text stays as typed even when the value is clamped. Typing
        // 500 with Maximum 100 sets Value to 100 but keeps showing "500".
        _typing = true;
        try
        {
            SetCurrentValue(ValueProperty, Clamp(typed));
        }
        finally
        {
            _typing = false;
        }
    }

    /// <summary>
    /// Maximum is applied last, so it wins if Minimum exceeds Maximum. Minimum 10 and Maximum 5
    /// clamp every value to 5.
    /// </summary>
    private double Clamp(double value) => Math.Min(Math.Max(value, Minimum), Maximum);

    /// <summary>
    /// This uses the same invariant culture that CommitText parses with. Setting Text also raises
    /// TextChanged, so the shown text is parsed straight back.
    /// </summary>
    private void ShowValue() => _text.Text = Value.ToString("G", CultureInfo.InvariantCulture);
}
