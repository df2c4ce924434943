/*
 * Checks the workbench theme service against a preference file and a fake surface that records
 * calls. The service applies the palette before the workbench: once at construction from the
 * stored choice, and again on Apply. A preference that cannot be read starts the service in Light.
 * A theory also checks that both XAML palettes define every color key the waveform theme reads,
 * plus the swapper's marker key.
 */
using System.Xml.Linq;
using EDFStudio.App.Theming;
using EDFStudio.App.Workbench;
using EDFStudio.Rendering;
using Xunit;

namespace EDFStudio.Tests.App.Theming;

/// <summary>The Light/Dark choice, kept across restarts, and the palettes it switches between.</summary>
public sealed class ThemeTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("ThemeTests").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ChosenTheme_IsAppliedAndRestoredByTheNextStart()
    {
        // The EDFWorkbench subfolder does not exist yet, so saving the preference has to create
        // it.
        var path = Path.Combine(_folder, "EDFWorkbench", "preferences.json");
        var first = new RecordingSurface();
        new WorkbenchThemeService(new FileThemePreferenceStore(path), first).Apply(WorkbenchTheme.Dark);

        var next = new RecordingSurface();
        var restarted = new WorkbenchThemeService(new FileThemePreferenceStore(path), next);

        // Construction applies Light, since nothing is stored yet; Apply then switches to Dark.
        // Each time the palette comes before the workbench.
        Assert.Equal(["palette Light", "workbench Light", "palette Dark", "workbench Dark"], first.Calls);
        // Whitespace and line breaks are stripped so that only the stored content matters: a
        // lowercase "dark".
        Assert.Equal("{\"theme\":\"dark\"}", File.ReadAllText(path).Replace(" ", "").Replace("\n", "").Replace("\r", ""));
        Assert.True(restarted.IsDark);
        Assert.Equal(["palette Dark", "workbench Dark"], next.Calls);
    }

    [Fact]
    public void DamagedPreference_StartsInLight()
    {
        var path = Path.Combine(_folder, "preferences.json");
        File.WriteAllText(path, "{\"theme\": 3");

        Assert.True(new WorkbenchThemeService(new FileThemePreferenceStore(path), new RecordingSurface()).IsLight);
    }

    [Theory]
    [InlineData("Palette.Light.xaml")]
    [InlineData("Palette.Dark.xaml")]
    public void Palette_DefinesEveryKeyTheWaveformThemeReads(string file)
    {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var palette = XDocument.Load(Path.Combine(AppFolder(), "Resources", file));
        // Gathers the x:Key of each Color element directly under the root.
        var colors = palette.Root!.Elements().Where(e => e.Name.LocalName == "Color").Select(e => (string?)e.Attribute(x + "Key")).ToHashSet();

        var keys = new[]
        {
            WaveformTheme.ResourceKeys.Background, WaveformTheme.ResourceKeys.GridMajor, WaveformTheme.ResourceKeys.GridMinor,
            WaveformTheme.ResourceKeys.Axis, WaveformTheme.ResourceKeys.Annotation, WaveformTheme.ResourceKeys.Cursor,
            WaveformTheme.ResourceKeys.Selection, WaveformTheme.ResourceKeys.Measurement
        }.Concat(WaveformTheme.ResourceKeys.SignalPalette);
        Assert.All(keys, key => Assert.Contains(key, colors));
        // The marker may sit on any element, not only on a Color.
        Assert.Contains(palette.Root.Elements(), e => (string?)e.Attribute(x + "Key") == ThemeDictionarySwapper.MarkerKey);
    }

    /// <summary>
    /// Walks up from the test output folder until an ancestor contains EDFStudio.App. If none does,
    /// directory becomes null and the next loop check throws.
    /// </summary>
    private static string AppFolder()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory!.FullName, "EDFStudio.App")))
            directory = directory.Parent;
        return Path.Combine(directory.FullName, "EDFStudio.App");
    }

    /// <summary>
    /// Records each call as text, in order, so tests can assert both the theme and the sequence.
    /// </summary>
    private sealed class RecordingSurface : IWorkbenchThemeSurface
    {
        public List<string> Calls { get; } = [];

        public void ApplyPalette(WorkbenchTheme theme) => Calls.Add($"palette {theme}");

        public void ApplyToWorkbench(WorkbenchTheme theme) => Calls.Add($"workbench {theme}");
    }
}
