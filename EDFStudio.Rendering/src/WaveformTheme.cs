/*
 * Holds an immutable set of waveform rendering colors: eight named role colors plus a non-empty
 * signal palette that channel indexes cycle through. A theme is built either directly or from a
 * lookup that turns the ResourceKeys strings into WPF media colors. WithSignalPalette derives a
 * theme that keeps every role color and replaces only the palette.
 */
using System.Collections.ObjectModel;

namespace EDFStudio.Rendering;

public sealed class WaveformTheme
{
    public WaveformTheme(
        WaveformColor background,
        WaveformColor gridMajor,
        WaveformColor gridMinor,
        WaveformColor axis,
        WaveformColor annotation,
        WaveformColor cursor,
        WaveformColor selection,
        WaveformColor measurement,
        IReadOnlyList<WaveformColor> signalPalette)
    {
        ArgumentNullException.ThrowIfNull(signalPalette);
        // An empty palette is rejected because SignalColor takes the index modulo Count, and a
        // zero count would throw there instead.
        if (signalPalette.Count == 0)
        {
            throw new ArgumentException("The signal palette must contain at least one color.", nameof(signalPalette));
        }

        Background = background;
        GridMajor = gridMajor;
        GridMinor = gridMinor;
        Axis = axis;
        Annotation = annotation;
        Cursor = cursor;
        Selection = selection;
        Measurement = measurement;
        // ToArray copies the caller's list, so later changes to that list do not reach the theme,
        // and the read-only wrapper keeps the stored copy from being modified through this
        // property.
        SignalPalette = new ReadOnlyCollection<WaveformColor>(signalPalette.ToArray());
    }

    public WaveformColor Background { get; }

    public WaveformColor GridMajor { get; }

    public WaveformColor GridMinor { get; }

    public WaveformColor Axis { get; }

    public WaveformColor Annotation { get; }

    public WaveformColor Cursor { get; }

    public WaveformColor Selection { get; }

    public WaveformColor Measurement { get; }

    public IReadOnlyList<WaveformColor> SignalPalette { get; }

    public WaveformColor SignalColor(int index)
    {
        // Negative indexes are rejected because C# % keeps the sign of the dividend, so -1 % 8
        // would be -1 and fail the list lookup.
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, "Index cannot be negative.");
        }

        // Indexes wrap around the palette: with eight colors, index 10 gives 10 % 8 = 2, the third
        // color.
        return SignalPalette[index % SignalPalette.Count];
    }

    /// <summary>
    /// Projects a non-color channel-identity preference onto this theme's palette. The default keeps
    /// the theme palette unchanged; the other selections use fixed display-only palettes.
    /// </summary>
    public WaveformTheme WithSignalPalette(SignalPalettePreference preference)
    {
        // Rejects integers cast to the enum that match no defined member, so they cannot fall
        // through to the default arm below.
        if (!Enum.IsDefined(preference))
        {
            throw new ArgumentOutOfRangeException(nameof(preference));
        }

        if (preference == SignalPalettePreference.Theme)
        {
            // Theme returns the same instance, so callers may see reference equality with the
            // original theme.
            return this;
        }

        // ColorVisionSafe uses seven fixed colors followed by this theme's Axis color, and
        // Monochrome gives every channel the Axis color. Any other defined value keeps the current
        // palette.
        IReadOnlyList<WaveformColor> palette = preference switch
        {
            SignalPalettePreference.ColorVisionSafe => new[]
            {
                new WaveformColor(0x00, 0x72, 0xB2), new WaveformColor(0xE6, 0x9F, 0x00), new WaveformColor(0x00, 0x9E, 0x73), new WaveformColor(0xCC, 0x79, 0xA7),
                new WaveformColor(0xD5, 0x5E, 0x00), new WaveformColor(0x56, 0xB4, 0xE9), new WaveformColor(0xF0, 0xE4, 0x42), Axis
            },
            SignalPalettePreference.Monochrome => new[] { Axis },
            _ => SignalPalette
        };

        // The result is a new instance, and the constructor copies the chosen palette again.
        return new WaveformTheme(Background, GridMajor, GridMinor, Axis, Annotation, Cursor, Selection, Measurement, palette);
    }

    /// <summary>
    /// Resource key strings that FromMediaColorLookup passes to its lookup, one for each role
    /// color.
    /// </summary>
    public static class ResourceKeys
    {
        public const string Background = "Waveform.Background";
        public const string GridMajor = "Waveform.GridMajor";
        public const string GridMinor = "Waveform.GridMinor";
        public const string Axis = "Waveform.Axis";
        public const string Annotation = "Waveform.Annotation";
        public const string Cursor = "Waveform.Cursor";
        public const string Selection = "Waveform.Selection";
        public const string Measurement = "Waveform.Measurement";
        /// <summary>
        /// The order of these keys sets the palette order, so the first key's color is what
        /// SignalColor(0) returns.
        /// </summary>
        public static readonly IReadOnlyList<string> SignalPalette =
        [
            "Signal.Blue", "Signal.Green", "Signal.Violet", "Signal.Red",
            "Signal.Amber", "Signal.Cyan", "Signal.Magenta", "Signal.Slate"
        ];
    }

    public static WaveformTheme FromMediaColorLookup(Func<string, System.Windows.Media.Color> lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        // The lookup is called once per key, sixteen times in all. Any exception it throws
        // propagates out and no theme is created.
        WaveformColor[] palette = ResourceKeys.SignalPalette.Select(key => WaveformColor.FromMediaColor(lookup(key))).ToArray();
        return new WaveformTheme(
            WaveformColor.FromMediaColor(lookup(ResourceKeys.Background)),
            WaveformColor.FromMediaColor(lookup(ResourceKeys.GridMajor)),
            WaveformColor.FromMediaColor(lookup(ResourceKeys.GridMinor)),
            WaveformColor.FromMediaColor(lookup(ResourceKeys.Axis)),
            WaveformColor.FromMediaColor(lookup(ResourceKeys.Annotation)),
            WaveformColor.FromMediaColor(lookup(ResourceKeys.Cursor)),
            WaveformColor.FromMediaColor(lookup(ResourceKeys.Selection)),
            WaveformColor.FromMediaColor(lookup(ResourceKeys.Measurement)),
            palette);
    }
}
