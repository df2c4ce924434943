/*
 * Holds the current waveform display preferences in memory, loaded once from a store at
 * construction and replaced through Set. Every accepted value is normalized first. Its
 * significant-figure setting is pushed into NumericPresentationPolicy, so that global setting
 * follows Current, and then it is written to the store and announced by Changed. The file store
 * saves a versioned JSON record by writing a temporary file and moving it over the target. It
 * swallows disk errors so preferences never block the app.
 */
using System;
using System.IO;
using System.Text.Json;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>Persists waveform display preferences across app restarts.</summary>
public sealed class WaveformDisplayPreferencesService
{
    private readonly IWaveformDisplayPreferencesStore _store;

    public WaveformDisplayPreferencesService(IWaveformDisplayPreferencesStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // A store that returns null falls back to the defaults, and either way the value is
        // normalized, so Current is always normalized.
        Current = (_store.Read() ?? WaveformDisplayPreferences.Default).Normalize();
        NumericPresentationPolicy.ConfigureSignificantFigures(Current.NumericSignificantFigures);
    }

    /// <summary>Normalized preferences used for new documents and layouts.</summary>
    public WaveformDisplayPreferences Current { get; private set; }

    public event EventHandler? Changed;

    public void Set(WaveformDisplayPreferences preferences)
    {
        var normalized = (preferences ?? throw new ArgumentNullException(nameof(preferences))).Normalize();
        // Input that normalizes to a value equal to Current does nothing: no policy update, no
        // write and no Changed event.
        if (normalized == Current)
            return;
        // Current and the numeric policy are updated before the write and the event, so handlers
        // see the new values.
        Current = normalized;
        NumericPresentationPolicy.ConfigureSignificantFigures(Current.NumericSignificantFigures);
        // With the file store, disk failures are swallowed inside Write, so Changed still fires
        // even when nothing was saved.
        _store.Write(Current);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>JSON preferences store in the user profile.</summary>
public sealed partial class FileWaveformDisplayPreferencesStore : IWaveformDisplayPreferencesStore
{
    /// <summary>
    /// Written as the first field of every saved record.
    /// </summary>
    private const int Version = 3;
    private readonly string _path;

    public FileWaveformDisplayPreferencesStore(string? path = null)
    {
        // A null path selects the default file under the user's local application data folder.
        _path = path ?? DefaultPath();
    }

    public static string DefaultPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EDFWorkbench",
            "waveform-display.json");

    public void Write(WaveformDisplayPreferences preferences)
    {
        // Normalized again because Write can be called directly, not only from the service.
        var normalized = preferences.Normalize();
        string? tempPath = null;
        // Only IO and access errors are caught below; other exceptions propagate to the caller.
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // The temp file sits beside the target so the move stays in one directory, and the
            // GUID keeps concurrent writers from sharing a name.
            tempPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var model = new Model(
                Version,
                normalized.LabelGutterWidth,
                normalized.AutoFitLabels,
                normalized.ShowSourceChannelNumber,
                normalized.Density,
                normalized.DefaultWindowDurationSeconds,
                normalized.DefaultTimeDisplayMode,
                normalized.NumericSignificantFigures,
                normalized.SignalPalette,
                normalized.WheelControlsAmplitude,
                normalized.ExpandedToolRail,
                normalized.DifferentiateTracesByPattern);
            File.WriteAllText(tempPath, JsonSerializer.Serialize(model));
            // Replacing the target with a finished file means a failure mid-write leaves the old
            // file whole instead of truncated.
            File.Move(tempPath, _path, overwrite: true);
            // Clearing the path marks success, so the finally block skips deletion.
            tempPath = null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Preferences are optional; ignore disk failures.
        }
        finally
        {
            // Cleanup is best effort: a temp file left by a failed write is deleted when possible,
            // and delete errors are ignored.
            try
            {
                if (tempPath != null)
                    File.Delete(tempPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// The record's property names become the JSON keys, so renaming one changes the file format.
    /// </summary>
    private sealed record Model(
        int Version,
        double LabelGutterWidth,
        bool AutoFitLabels,
        bool ShowSourceChannelNumber,
        WaveformRowDensity Density,
        double DefaultWindowDurationSeconds = 10.0,
        WaveformTimeDisplayMode DefaultTimeDisplayMode = default,
        int NumericSignificantFigures = NumericPresentationPolicy.DefaultSignificantFigures,
        SignalPalettePreference SignalPalette = default,
        bool WheelControlsAmplitude = false,
        bool ExpandedToolRail = false,
        bool DifferentiateTracesByPattern = false);
}
