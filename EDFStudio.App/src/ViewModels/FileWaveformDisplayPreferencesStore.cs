using System.Text.Json;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

public sealed partial class FileWaveformDisplayPreferencesStore
{
    /// <summary>
    /// Reads the saved preferences; a missing, unreadable or corrupt file gives the defaults, and
    /// fields an older file lacks take the model's default values.
    /// </summary>
    public WaveformDisplayPreferences Read()
    {
        try
        {
            if (!File.Exists(_path))
                return WaveformDisplayPreferences.Default;

            var model = JsonSerializer.Deserialize<Model>(File.ReadAllText(_path));
            if (model is null)
                return WaveformDisplayPreferences.Default;

            return new WaveformDisplayPreferences(
                model.LabelGutterWidth,
                model.AutoFitLabels,
                model.ShowSourceChannelNumber,
                model.Density)
            {
                DefaultWindowDurationSeconds = model.DefaultWindowDurationSeconds,
                DefaultTimeDisplayMode = model.DefaultTimeDisplayMode,
                NumericSignificantFigures = model.NumericSignificantFigures,
                SignalPalette = model.SignalPalette,
                WheelControlsAmplitude = model.WheelControlsAmplitude,
                ExpandedToolRail = model.ExpandedToolRail,
                DifferentiateTracesByPattern = model.DifferentiateTracesByPattern
            }.Normalize();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Preferences are optional; a bad file falls back to the defaults.
            return WaveformDisplayPreferences.Default;
        }
    }
}
