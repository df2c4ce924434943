using System.Globalization;
using EDFStudio.Core.Measurements;

namespace EDFStudio.Rendering;

/// <summary>Outcome of <see cref="TimestampParser.Parse"/>: a position, or the reason and message of a rejection.</summary>
public sealed class TimestampParseResult
{
    private TimestampParseResult(TimePosition position, TimestampParseError error, string message)
    {
        Position = position;
        Error = error;
        Message = message;
    }

    public bool Success => Error == TimestampParseError.None;

    /// <summary>The parsed position; the recording start on failure.</summary>
    public TimePosition Position { get; }

    public TimestampParseError Error { get; }

    /// <summary>Empty on success, else a message fit to show the user.</summary>
    public string Message { get; }

    internal static TimestampParseResult Parsed(TimePosition position) =>
        new(position, TimestampParseError.None, string.Empty);

    internal static TimestampParseResult Failed(TimestampParseError error, string message) =>
        new(TimePosition.Start, error, message);
}

/// <summary>
/// Reads elapsed recording time as <see cref="ElapsedTimeFormatter"/> writes it
/// (<c>H:mm:ss.fff</c>, with a <c>5d </c> day prefix past one day), and the shorter
/// <c>m:ss</c> and plain seconds forms. Invariant culture; minutes and seconds after a
/// larger field stay below 60.
/// </summary>
public static class TimestampParser
{
    private const string Expected = "Enter a time as H:mm:ss.fff, m:ss or seconds.";

    public static TimestampParseResult Parse(string? text)
    {
        var input = text?.Trim();
        if (string.IsNullOrEmpty(input))
        {
            return TimestampParseResult.Failed(TimestampParseError.Empty, "Enter a time.");
        }

        if (input.Equals("NaN", StringComparison.OrdinalIgnoreCase)
            || input.TrimStart('+', '-').Equals("Infinity", StringComparison.OrdinalIgnoreCase)
            || input.TrimStart('+', '-') == "∞")
        {
            return TimestampParseResult.Failed(TimestampParseError.NotFinite, "The time must be a finite number.");
        }

        var negative = input.StartsWith('-');
        if (!TryReadSeconds(negative ? input[1..].TrimStart() : input, out var seconds))
        {
            return TimestampParseResult.Failed(TimestampParseError.Malformed, Expected);
        }

        if (!double.IsFinite(seconds))
        {
            return TimestampParseResult.Failed(TimestampParseError.NotFinite, "The time must be a finite number.");
        }

        // Negative zero is the recording start, not a time before it.
        if (negative && seconds > 0)
        {
            return TimestampParseResult.Failed(TimestampParseError.Negative, "The time cannot be before the recording start.");
        }

        return TimestampParseResult.Parsed(TimePosition.FromSeconds(seconds));
    }

    private static bool TryReadSeconds(string input, out double seconds)
    {
        seconds = 0;
        double days = 0;
        var dayMark = input.IndexOf('d');
        if (dayMark >= 0)
        {
            // The formatter writes days only in front of a full clock: "5d 5:01:44.63".
            if (!IsDigits(input[..dayMark]) || !double.TryParse(input[..dayMark], NumberStyles.None, CultureInfo.InvariantCulture, out days))
            {
                return false;
            }

            input = input[(dayMark + 1)..].TrimStart();
            if (input.Split(':').Length != 3)
            {
                return false;
            }
        }

        var fields = input.Split(':');
        if (fields.Length > 3)
        {
            return false;
        }

        // The last field holds seconds with an optional fraction; the ones before are whole numbers.
        var last = fields[^1];
        var point = last.IndexOf('.');
        if (!IsDigits(point < 0 ? last : last[..point]) || (point >= 0 && !IsDigits(last[(point + 1)..]))
            || !double.TryParse(last, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var total))
        {
            return false;
        }

        if (fields.Length > 1 && total >= 60)
        {
            return false;
        }

        var unit = 60d;
        for (var index = fields.Length - 2; index >= 0; index--)
        {
            if (!IsDigits(fields[index])
                || !double.TryParse(fields[index], NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            {
                return false;
            }

            // Minutes after an hour field stay below 60, as the formatter writes them.
            if (index > 0 && value >= 60)
            {
                return false;
            }

            total += value * unit;
            unit *= 60;
        }

        seconds = total + days * 86_400;
        return true;
    }

    private static bool IsDigits(string text) => text.Length > 0 && text.All(char.IsAsciiDigit);
}
