/*
 * Checks TimestampParser against ElapsedTimeFormatter output, plain seconds, minutes:seconds, and
 * the errors it reports. Round trips go through formatted text and are compared to six decimals,
 * which allows for the formatter's rounding. Every rejected input must also come with a non-empty
 * message.
 */
using EDFStudio.Rendering;
using Xunit;

namespace EDFStudio.Tests.Rendering;

public sealed class TimestampParserTests
{
    [Theory]
    [InlineData(0)]
    [InlineData(5.2)]
    [InlineData(3723.25)]
    [InlineData(450_104.63)]
    public void Parse_ReadsBackWhatElapsedTimeFormatterWrites(double seconds)
    {
        var text = ElapsedTimeFormatter.FormatElapsed(seconds);
        var parsed = TimestampParser.Parse(text);
        Assert.True(parsed.Success, text);
        Assert.Equal(seconds, parsed.Position.Seconds, 6);
    }

    [Theory]
    [InlineData("12.5", 12.5)]
    [InlineData(" 2:30 ", 150)]
    public void Parse_AcceptsPlainSecondsAndMinutes(string text, double seconds)
    {
        // " 2:30 " is trimmed and read as 2 minutes 30 seconds, 150 s.
        Assert.Equal(seconds, TimestampParser.Parse(text).Position.Seconds, 9);
    }

    [Theory]
    [InlineData(null, TimestampParseError.Empty)]
    [InlineData("  ", TimestampParseError.Empty)]
    [InlineData("ten", TimestampParseError.Malformed)]
    [InlineData("1:2:3:4", TimestampParseError.Malformed)]
    [InlineData("0:60:00", TimestampParseError.Malformed)]
    [InlineData("1,5", TimestampParseError.Malformed)]
    [InlineData("-5", TimestampParseError.Negative)]
    [InlineData("-0:00:01.5", TimestampParseError.Negative)]
    [InlineData("NaN", TimestampParseError.NotFinite)]
    public void Parse_RejectsMalformedAndNegativeText(string? text, TimestampParseError error)
    {
        // Null and whitespace are Empty. Four fields, 60 minutes and a comma decimal are
        // Malformed. A leading minus is Negative rather than Malformed. NaN parses as a number but
        // is not finite.
        var parsed = TimestampParser.Parse(text);
        Assert.False(parsed.Success);
        Assert.Equal(error, parsed.Error);
        Assert.NotEmpty(parsed.Message);
    }
}
