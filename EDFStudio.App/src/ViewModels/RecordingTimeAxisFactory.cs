/*
 * Chooses how the waveform time axis is labelled for a recording. Create builds a
 * WaveformTimeAxisContext for the requested mode and falls back to elapsed time when the recording
 * start cannot be parsed or there is no usable active channel. IsAvailable applies the same tests
 * without building anything. TryParseRecordingStart reads the EDF date and time header fields.
 */
using System.Globalization;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Signals;
using EDFStudio.Core.Timing;
using EDFStudio.Core.Workspace;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

public static class RecordingTimeAxisFactory
{
    private const string EdfDateTimeFormat = "dd.MM.yy HH.mm.ss";

    public static WaveformTimeAxisContext Create(RecordingDocument document, WaveformTimeDisplayMode mode)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (mode == WaveformTimeDisplayMode.Absolute)
        {
            return TryParseRecordingStart(document.Recording.StartDate, document.Recording.StartTime, out var start)
                ? new WaveformTimeAxisContext(mode, RecordingStart: start)
                : WaveformTimeAxisContext.Elapsed;
        }

        // The active index must be in range, name a non-annotation channel and have a finite
        // positive sample rate. A NaN rate fails the > 0 pattern and infinity fails IsFinite.
        if (mode == WaveformTimeDisplayMode.ActiveChannelSamples
            && document.State.Channels.ActiveChannelIndex is { } activeIndex
            && activeIndex >= 0
            && activeIndex < document.Channels.Count
            && !document.Channels[activeIndex].IsAnnotation
            && document.Channels[activeIndex].SampleRate is > 0 and var rate
            && double.IsFinite(rate))
        {
            return new WaveformTimeAxisContext(
                mode,
                ChannelIndex: activeIndex,
                ChannelLabel: document.Channels[activeIndex].Label,
                SampleRate: rate);
        }

        return mode == WaveformTimeDisplayMode.ActiveChannelSamples
            ? WaveformTimeAxisContext.Elapsed
            : WaveformTimeAxisContext.Elapsed;
    }

    public static bool IsAvailable(RecordingDocument document, WaveformTimeDisplayMode mode)
    {
        return mode switch
        {
            WaveformTimeDisplayMode.Absolute =>
                TryParseRecordingStart(document.Recording.StartDate, document.Recording.StartTime, out _),
            WaveformTimeDisplayMode.ActiveChannelSamples =>
                document.State.Channels.ActiveChannelIndex is { } index
                && index >= 0
                && index < document.Channels.Count
                && !document.Channels[index].IsAnnotation
                && document.Channels[index].SampleRate > 0
                && double.IsFinite(document.Channels[index].SampleRate),
            _ => true
        };
    }

    public static bool TryParseRecordingStart(string? date, string? time, out DateTime result)
    {
        result = default;
        // Null parts become empty, so a missing field leaves a string that cannot match the exact
        // format, and the parse returns false.
        var combined = date?.Trim() + " " + time?.Trim();
        if (!DateTime.TryParseExact(
                combined,
                EdfDateTimeFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            return false;
        }

        // Only the two-digit year is kept and re-centred: 85 to 99 map to 1985–1999 and 00 to 84
        // map to 2000–2084, so "01.01.60" with "12.00.00" becomes 2060-01-01 12:00:00.
        var year = parsed.Year % 100;
        var fullYear = year >= 85 ? 1900 + year : 2000 + year;
        result = new DateTime(
            fullYear,
            parsed.Month,
            parsed.Day,
            parsed.Hour,
            parsed.Minute,
            parsed.Second,
            DateTimeKind.Unspecified);
        return true;
    }
}
