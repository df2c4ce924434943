using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using EDFStudio.App.Workbench;
using EDFStudio.Rendering;

namespace EDFStudio.App.Theming;

/// <summary>
/// The live application surface a theme change acts on: merged palette
/// dictionaries, workbench chrome, and open document views.
///
/// Kept separate from <see cref="WorkbenchThemeService"/> so preference
/// storage and tests can depend on intent (<see cref="IWorkbenchThemeSurface"/>)
/// without real WPF resources.
/// </summary>
public sealed class WorkbenchThemeSurface : IWorkbenchThemeSurface
{
    private readonly IWorkbenchHost _host;
    private readonly Func<IEnumerable<IRecordingDocumentView>> _openViews;
    private readonly Func<string, Color> _colorLookup;
    private readonly Func<SignalPalettePreference> _signalPalette;

    public WorkbenchThemeSurface(
        IWorkbenchHost host,
        Func<IEnumerable<IRecordingDocumentView>> openViews,
        Func<string, Color>? colorLookup = null,
        Func<SignalPalettePreference>? signalPalette = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _openViews = openViews ?? throw new ArgumentNullException(nameof(openViews));
        // The default lookup casts the application resource directly and throws if the key is
        // missing or not a Color.
        _colorLookup = colorLookup ?? (key => (Color)Application.Current.Resources[key]);
        _signalPalette = signalPalette ?? (() => SignalPalettePreference.Theme);
    }

    /// <summary>
    /// Rebuilt on each read so it reflects whichever palette is merged now.
    /// </summary>
    public WaveformTheme CurrentWaveformTheme =>
        WaveformTheme.FromMediaColorLookup(_colorLookup).WithSignalPalette(_signalPalette());

    public void ApplyPalette(WorkbenchTheme theme)
    {
        Application? application = Application.Current;
        // Without a running WPF application there are no resources to swap, so this is a no-op.
        if (application is null)
            return;

        ThemeDictionarySwapper.Swap(
            application.Resources.MergedDictionaries,
            LoadPalette(theme));
    }

    /// <summary>
    /// Must run after ApplyPalette: the waveform theme is read from the currently merged resources.
    /// </summary>
    public void ApplyToWorkbench(WorkbenchTheme theme)
    {
        _host.ApplyTheme(theme);
        WaveformTheme waveformTheme = CurrentWaveformTheme;
        foreach (IRecordingDocumentView view in _openViews())
            view.ApplyTheme(waveformTheme);
    }

    /// <summary>
    /// Reapplies waveform colours to open views without touching the host chrome, for changes such
    /// as a signal palette setting.
    /// </summary>
    public void RefreshWaveformTheme()
    {
        WaveformTheme waveformTheme = CurrentWaveformTheme;
        foreach (IRecordingDocumentView view in _openViews())
            view.ApplyTheme(waveformTheme);
    }

    /// <summary>
    /// Loads a palette dictionary. Kept separate from
    /// <see cref="ThemeDictionarySwapper.Swap"/>, which only does the
    /// mechanical replacement.
    /// </summary>
    private static ResourceDictionary LoadPalette(WorkbenchTheme theme)
    {
        string file = theme == WorkbenchTheme.Dark
            ? "Palette.Dark.xaml"
            : "Palette.Light.xaml";
        // A relative Source resolves against the application's resources, for example
        // Resources/Palette.Dark.xaml.
        return new ResourceDictionary
        {
            Source = new Uri($"Resources/{file}", UriKind.Relative)
        };
    }
}
