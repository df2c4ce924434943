/*
 * Converts a selected time region to and from the text fields of a compact editor that shows
 * start, end and duration as recording seconds, as elapsed h:mm:ss time, or as sample indices of
 * the active channel. Format turns a validated context into display strings and marks which two
 * fields the chosen basis makes editable. TryApply parses the two fields the basis names, derives
 * the third, checks the result against the recording and every usable channel, and returns either
 * an accepted SelectedTimeRegion or a rejection message. Sample input goes through
 * TryDeriveSamples and the active channel's clock, while time input goes through TryDeriveTimes
 * and TimestampParser. Numbers are formatted with the invariant culture, and the class keeps no
 * state between calls.
 */
using System.Globalization;
using EDFStudio.Core.Measurements;
using EDFStudio.Core.Signals;
using EDFStudio.Core.Timing;
using EDFStudio.Rendering;

namespace EDFStudio.App.ViewModels;

/// <summary>Pure time/sample formatting and validation for the compact exact region editor.</summary>
public static class ExactRegionEditorModel
{
    /// <summary>Formats the selected interval in the newly chosen display mode without revalidating the complete recording range.</summary>
    /// <param name="context">Validated selected-region context.</param>
    /// <param name="mode">Time or sample display mode.</param>
    /// <param name="basis">Two fields supplied by the user.</param>
    /// <returns>Invariant-culture editor fields.</returns>
    public static ExactRegionEditorFields Format(
        ExactRegionEditorContext context,
        RegionTimeDisplayMode mode,
        RegionEditBasis basis)
    {
        ArgumentNullException.ThrowIfNull(context);
        string start, end, duration, summary;
        // The sample branch needs both the sample mode and an active sample axis on the context.
        // Without the axis, control falls through to the time branch below.
        if (mode == RegionTimeDisplayMode.ActiveChannelSamples &&
            context.ActiveSampleAxis is { } axis)
        {
            SampleClock clock = SampleClock.FromSampleRate(axis.SampleRate);
            // The start rounds down and the exclusive end rounds up, as the region's statistics
            // align it, and both are clamped to the channel length.
            SampleRange range = WindowAlignment.RangeFor(
                    clock,
                    context.Region.Start.Seconds,
                    context.Region.End.Seconds)
                .ClampTo(axis.TotalSamples);
            // The duration field shows the sample count of the aligned and clamped range. It can
            // therefore differ from the region's duration in seconds multiplied by the rate.
            start = range.StartSample.ToString(CultureInfo.InvariantCulture);
            end = range.EndSample.ToString(CultureInfo.InvariantCulture);
            duration = range.Count.ToString(CultureInfo.InvariantCulture);
            // "G9" prints the rate with up to nine significant digits and no forced trailing
            // zeros, so a rate of 256 shows as "256".
            summary = $"Sample-aligned to {SafeLabel(axis.Label)} at {axis.SampleRate.ToString(
                "G9",
                CultureInfo.InvariantCulture)} Hz.";
        }
        else
        {
            // If samples were requested but no usable axis exists, the fields fall back to plain
            // seconds so they still show values. The summary is then replaced below to explain
            // why.
            RegionTimeDisplayMode displayMode = mode == RegionTimeDisplayMode.ActiveChannelSamples
                ? RegionTimeDisplayMode.Seconds
                : mode;
            start = FormatTime(context.Region.Start.Seconds, displayMode);
            end = FormatTime(context.Region.End.Seconds, displayMode);
            // The duration uses the same formatter as the boundaries, so in elapsed mode it also
            // reads as h:mm:ss.
            duration = FormatTime(context.Region.Duration.Seconds, displayMode);
            summary = displayMode == RegionTimeDisplayMode.ElapsedTime
                ? "Recording-relative elapsed time (h:mm:ss)."
                : "Recording-relative seconds.";
            if (mode == RegionTimeDisplayMode.ActiveChannelSamples)
            {
                summary = "Select an ordinary active channel with a valid sample rate to edit sample indices.";
            }
        }

        // Each flag is true when the basis includes the field in the matching position (start,
        // end, duration). An unrecognised basis leaves all three false.
        return new ExactRegionEditorFields(
            start,
            end,
            duration,
            basis is RegionEditBasis.StartAndEnd or RegionEditBasis.StartAndDuration,
            basis is RegionEditBasis.StartAndEnd or RegionEditBasis.EndAndDuration,
            basis is RegionEditBasis.EndAndDuration or RegionEditBasis.StartAndDuration,
            summary);
    }

    /// <summary>Validates and converts the two user-supplied values through the mode's sample clock.</summary>
    /// <param name="context">Validated selected-region context.</param>
    /// <param name="mode">The user-selected display mode.</param>
    /// <param name="basis">Pair of values typed by the user.</param>
    /// <param name="startText">Start value text.</param>
    /// <param name="endText">End value text.</param>
    /// <param name="durationText">Duration value text.</param>
    /// <returns>An exact accepted interval or a visible rejection.</returns>
    public static ExactRegionEditResult TryApply(
        ExactRegionEditorContext context,
        RegionTimeDisplayMode mode,
        RegionEditBasis basis,
        string startText,
        string endText,
        string durationText)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A region selected on a different recording is rejected before any text is parsed.
        if (!context.Region.Recording.Equals(context.DocumentId))
        {
            return ExactRegionEditResult.Rejected("The selected region belongs to another recording.");
        }

        double start;
        double end;
        if (mode == RegionTimeDisplayMode.ActiveChannelSamples)
        {
            if (context.ActiveSampleAxis is not { } axis)
            {
                return ExactRegionEditResult.Rejected(
                    "Select an active ordinary channel with a valid sample rate first.");
            }

            // Sample indices are checked against the active channel's length before they are
            // turned into seconds. The converted times then pass the same checks as typed times.
            if (!TryDeriveSamples(
                    basis,
                    startText,
                    endText,
                    durationText,
                    axis.TotalSamples,
                    out long sampleStart,
                    out long sampleEnd,
                    out string? sampleError))
            {
                return ExactRegionEditResult.Rejected(sampleError!);
            }

            SampleClock clock = SampleClock.FromSampleRate(axis.SampleRate);
            start = clock.ToTimeSeconds(sampleStart);
            end = clock.ToTimeSeconds(sampleEnd);
        }
        else
        {
            if (!TryDeriveTimes(
                    basis,
                    startText,
                    endText,
                    durationText,
                    out start,
                    out end,
                    out string? error))
            {
                return ExactRegionEditResult.Rejected(error!);
            }
        }

        // NaN fails every comparison, so without this check it would slip past the bound and
        // ordering tests below.
        if (!double.IsFinite(start) || !double.IsFinite(end))
        {
            return ExactRegionEditResult.Rejected("Start and end must be finite values.");
        }

        // An end exactly equal to the recording duration is allowed. Only values beyond it are
        // rejected.
        if (start < 0d || end > context.RecordingDurationSeconds)
        {
            return ExactRegionEditResult.Rejected("Region boundaries must stay inside the recording.");
        }

        // Equal boundaries would form an empty region, so they are rejected as well.
        if (start >= end)
        {
            return ExactRegionEditResult.Rejected("Region start must be earlier than region end.");
        }

        // The interval must map onto every usable channel, not only the active one. The range is
        // discarded, and only an ArgumentException raised while building it matters here.
        foreach (RegionSampleAxis axis in context.SampleAxes.Where(axis => axis.IsUsable))
        {
            try
            {
                _ = SampleClock.FromSampleRate(axis.SampleRate)
                    .ToSampleRange(start, end, SampleRounding.Floor, SampleRounding.Floor)
                    .ClampTo(axis.TotalSamples);
            }
            catch (ArgumentException)
            {
                return ExactRegionEditResult.Rejected(
                    "The region cannot be represented for every recording channel.");
            }
        }

        // The accepted region is tagged with the document id, which the recording check above has
        // already matched.
        return ExactRegionEditResult.Accepted(new SelectedTimeRegion(
            context.DocumentId,
            TimePosition.FromSeconds(start),
            TimePosition.FromSeconds(end)));
    }

    private static bool TryDeriveTimes(
        RegionEditBasis basis,
        string startText,
        string endText,
        string durationText,
        out double start,
        out double end,
        out string error)
    {
        // Out parameters must be assigned on every path, so failures leave zeros behind.
        start = end = 0d;
        error = string.Empty;
        switch (basis)
        {
            case RegionEditBasis.StartAndEnd:
                // The && short-circuits, so a bad start skips parsing the end and the error names
                // the start.
                return TryParseTime(startText, "start", out start, out error) &&
                    TryParseTime(endText, "end", out end, out error);
            case RegionEditBasis.StartAndDuration:
                if (!TryParseTime(startText, "start", out start, out error) ||
                    !TryParseDuration(durationText, out double startDuration, out error))
                {
                    return false;
                }

                // For example, a start of 10 with a duration of 2.5 gives an end of 12.5.
                end = start + startDuration;
                return true;
            case RegionEditBasis.EndAndDuration:
                if (!TryParseTime(endText, "end", out end, out error) ||
                    !TryParseDuration(durationText, out double endDuration, out error))
                {
                    return false;
                }

                // This can produce a negative start, for example end 5 with duration 8 gives -3.
                // TryApply rejects that later through its bounds check.
                start = end - endDuration;
                return true;
            default:
                error = "Choose which two region values to edit.";
                return false;
        }
    }

    private static bool TryParseTime(string text, string field, out double value, out string error)
    {
        // On failure the parser's message is prefixed with the field name, such as "Invalid end:
        // ...".
        TimestampParseResult parsed = TimestampParser.Parse(text);
        value = parsed.Success ? parsed.Position.Seconds : 0d;
        error = parsed.Success ? string.Empty : $"Invalid {field}: {parsed.Message}";
        return parsed.Success;
    }

    private static bool TryParseDuration(string text, out double value, out string error)
    {
        if (!TryParseTime(text, "duration", out value, out error))
        {
            return false;
        }

        // A duration that parses but is zero or negative is rejected here, which is separate from
        // parse errors.
        if (value <= 0d)
        {
            error = "Duration must be greater than zero.";
            return false;
        }

        return true;
    }

    private static bool TryDeriveSamples(
        RegionEditBasis basis,
        string startText,
        string endText,
        string durationText,
        long totalSamples,
        out long start,
        out long end,
        out string? error)
    {
        start = end = 0L;
        error = string.Empty;
        try
        {
            switch (basis)
            {
                case RegionEditBasis.StartAndEnd:
                    if (!TryParseSample(startText, "start sample", out start, out error) ||
                        !TryParseSample(endText, "end sample", out end, out error))
                    {
                        return false;
                    }

                    break;
                case RegionEditBasis.StartAndDuration:
                    if (!TryParseSample(startText, "start sample", out start, out error) ||
                        !TryParsePositiveSample(durationText, "sample count", out long startDuration, out error))
                    {
                        return false;
                    }

                    // checked makes a sum beyond long.MaxValue throw OverflowException, which the
                    // catch below turns into a message.
                    end = checked(start + startDuration);
                    break;
                case RegionEditBasis.EndAndDuration:
                    if (!TryParseSample(endText, "end sample", out end, out error) ||
                        !TryParsePositiveSample(durationText, "sample count", out long endDuration, out error))
                    {
                        return false;
                    }

                    // A count larger than the end gives a negative start, for example end 100 with
                    // count 150 gives -50, and the bounds check below rejects it.
                    start = checked(end - endDuration);
                    break;
                default:
                    error = "Choose which two region values to edit.";
                    return false;
            }
        }
        catch (OverflowException)
        {
            error = "The sample range is too large.";
            return false;
        }

        // The end index may equal totalSamples, so on a 1000-sample channel a range can end at
        // 1000.
        if (start < 0L || end > totalSamples)
        {
            error = $"Sample boundaries must stay between 0 and {
                totalSamples.ToString(CultureInfo.InvariantCulture)}.";
            return false;
        }

        if (start >= end)
        {
            error = "Start sample must be earlier than end sample.";
            return false;
        }

        return true;
    }

    private static bool TryParseSample(
        string? text,
        string field,
        out long value,
        out string? error)
    {
        // NumberStyles.None accepts digits only, with no sign, inner spaces or separators, so "-5"
        // and "1,000" fail. Trim removes surrounding whitespace, null text fails, and values above
        // long.MaxValue fail too.
        if (!long.TryParse(
                text?.Trim(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out value))
        {
            error = $"Enter {field} as a non-negative whole number.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static bool TryParsePositiveSample(
        string? text,
        string field,
        out long value,
        out string? error)
    {
        if (!TryParseSample(text, field, out value, out error))
        {
            return false;
        }

        // Because the parse accepts no sign, zero is the only value this check can catch.
        if (value <= 0L)
        {
            error = $"{field} must be greater than zero.";
            return false;
        }

        return true;
    }

    private static string FormatTime(double seconds, RegionTimeDisplayMode mode)
    {
        // Format "R" gives a round-trip string, so reparsing the seconds text reproduces the same
        // double.
        return mode == RegionTimeDisplayMode.ElapsedTime
            ? FormatElapsed(seconds)
            : seconds.ToString("R", CultureInfo.InvariantCulture);
    }

    private static string FormatElapsed(double seconds)
    {
        // Worked case: 90061.5 s gives 1 day with 3661.5 s left, then 1 hour leaves 61.5, 1 minute
        // leaves 1.5, and the result is "1.01:01:01.5".
        long days = (long)Math.Floor(seconds / 86_400d);
        double remainder = seconds - days * 86_400d;
        int hours = (int)Math.Floor(remainder / 3_600d);
        remainder -= hours * 3_600d;
        int minutes = (int)Math.Floor(remainder / 60d);
        remainder -= minutes * 60d;
        // The pattern pads seconds to two digits and keeps up to fifteen fractional digits without
        // trailing zeros, so 1.5 becomes "01.5".
        string secondsText = remainder.ToString("00.###############", CultureInfo.InvariantCulture);
        // The day prefix appears only once the time reaches one full day.
        return days > 0L
            ? $"{days}.{hours:00}:{minutes:00}:{secondsText}"
            : $"{hours:00}:{minutes:00}:{secondsText}";
    }

    private static string SafeLabel(string? label)
    {
        // A missing or blank channel label is replaced with a generic phrase so the summary still
        // reads as a sentence.
        return string.IsNullOrWhiteSpace(label) ? "active channel" : label.Trim();
    }
}
