using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using EDFStudio.App.Accessibility;
using EDFStudio.Core.Workspace;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// The channel visualization settings dialog's state: display type, series or custom colour, line
/// width and point size, with the preview colour, validation text and a low-contrast warning
/// derived from them.
/// </summary>
public sealed class ChannelVisualizationSettingsModel : INotifyPropertyChanged
{
    /// <summary>The bounds <see cref="ChannelVisualizationStyle"/> accepts.</summary>
    private const double MinimumLineWidth = 0.5;
    private const double MaximumLineWidth = 8;
    private const double MinimumPointSize = 1;
    private const double MaximumPointSize = 24;

    private readonly string _channelLabel;
    private ChannelDisplayType _displayType;
    private bool _usesCustomColor;
    private string _customColorText = string.Empty;
    private double _lineWidth;
    private double _pointSize;
    // The series colour stands in for the default colour in the preview until the theme's colours
    // are known.
    private ChannelTraceColor _seriesColor = ChannelTraceColor.Custom(37, 99, 235);
    private ChannelTraceColor? _background;

    public ChannelVisualizationSettingsModel(string channelLabel, ChannelVisualizationStyle currentStyle)
    {
        _channelLabel = channelLabel ?? string.Empty;
        Apply(currentStyle ?? ChannelVisualizationStyle.Default);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The trace display types; the spectrogram is not a trace style.</summary>
    public IReadOnlyList<ChannelDisplayType> DisplayTypes { get; } =
        Enum.GetValues<ChannelDisplayType>().Where(type => type != ChannelDisplayType.Spectrogram).ToArray();

    /// <summary>Index 0 keeps the theme's series colour, index 1 uses the custom colour.</summary>
    public IReadOnlyList<string> ColorOptions { get; } = ["Series colour", "Custom colour"];

    public ChannelDisplayType DisplayType
    {
        get => _displayType;
        set => Set(ref _displayType, value);
    }

    public int ColorOptionIndex
    {
        get => _usesCustomColor ? 1 : 0;
        set => Set(ref _usesCustomColor, value == 1);
    }

    /// <summary>The custom colour as #RRGGBB; a valid colour typed here selects the custom colour.</summary>
    public string CustomColorText
    {
        get => _customColorText;
        set
        {
            Set(ref _customColorText, value ?? string.Empty);
            if (TryParseHexColor(_customColorText, out _))
            {
                ColorOptionIndex = 1;
            }
        }
    }

    public double LineWidth
    {
        get => _lineWidth;
        set => Set(ref _lineWidth, value);
    }

    public double PointSize
    {
        get => _pointSize;
        set => Set(ref _pointSize, value);
    }

    /// <summary>The preview trace colour as #RRGGBB.</summary>
    public string PreviewColorText =>
        Hex(_usesCustomColor && TryParseHexColor(_customColorText, out var custom) ? custom : _seriesColor);

    /// <summary>Why OK would fail, or empty.</summary>
    public string ValidationText => Validate() ?? string.Empty;

    /// <summary>A warning when the custom colour is hard to tell from the waveform background, or empty.</summary>
    public string ContrastWarningText
    {
        get
        {
            if (!_usesCustomColor || _background is not { } background || !TryParseHexColor(_customColorText, out var custom))
            {
                return string.Empty;
            }

            var ratio = ColorContrast.Ratio(
                ColorContrast.RelativeLuminance(custom.Red, custom.Green, custom.Blue),
                ColorContrast.RelativeLuminance(background.Red, background.Green, background.Blue));
            return ratio < ColorContrast.LargeTextOrNonTextThreshold
                ? $"Low contrast against the waveform background ({ratio.ToString("0.0", CultureInfo.InvariantCulture)}:1); the trace may be hard to see."
                : string.Empty;
        }
    }

    /// <summary>The theme's series colour and waveform background, for the preview and the contrast check.</summary>
    public void SetPreviewColors(ChannelTraceColor seriesColor, ChannelTraceColor background)
    {
        _seriesColor = seriesColor;
        _background = background;
        RaiseDerived();
    }

    public bool TryCreateStyle(out ChannelVisualizationStyle style)
    {
        style = null!;
        if (Validate() is not null)
        {
            return false;
        }

        var color = ChannelTraceColor.Default;
        if (_usesCustomColor)
        {
            TryParseHexColor(_customColorText, out color);
        }

        style = new ChannelVisualizationStyle(_displayType, color, _lineWidth, _pointSize);
        return true;
    }

    public void ResetToDefault() => Apply(ChannelVisualizationStyle.Default);

    /// <summary>Parses #RRGGBB (the # is optional) into a custom colour.</summary>
    public static bool TryParseHexColor(string? text, out ChannelTraceColor color)
    {
        color = ChannelTraceColor.Default;
        var value = text?.Trim().TrimStart('#') ?? string.Empty;
        if (value.Length != 6 || !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return false;
        }

        color = ChannelTraceColor.Custom((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }

    private void Apply(ChannelVisualizationStyle style)
    {
        DisplayType = style.DisplayType;
        LineWidth = style.LineWidth;
        PointSize = style.PointSize;
        if (style.Color.IsCustom)
        {
            CustomColorText = Hex(style.Color);
        }

        ColorOptionIndex = style.Color.IsCustom ? 1 : 0;
    }

    private string? Validate()
    {
        if (!Enum.IsDefined(_displayType) || _displayType == ChannelDisplayType.Spectrogram)
            return "Choose a display type.";
        if (_usesCustomColor && !TryParseHexColor(_customColorText, out _))
            return $"Enter the custom colour for {_channelLabel} as #RRGGBB.";
        if (!double.IsFinite(_lineWidth) || _lineWidth < MinimumLineWidth || _lineWidth > MaximumLineWidth)
            return $"Line width must lie between {MinimumLineWidth.ToString(CultureInfo.InvariantCulture)} and {MaximumLineWidth.ToString(CultureInfo.InvariantCulture)}.";
        if (!double.IsFinite(_pointSize) || _pointSize < MinimumPointSize || _pointSize > MaximumPointSize)
            return $"Point size must lie between {MinimumPointSize.ToString(CultureInfo.InvariantCulture)} and {MaximumPointSize.ToString(CultureInfo.InvariantCulture)}.";
        return null;
    }

    private static string Hex(ChannelTraceColor color) => $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        RaiseDerived();
    }

    private void RaiseDerived()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewColorText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValidationText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ContrastWarningText)));
    }
}
