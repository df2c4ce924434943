namespace EDFStudio.App.Services;

/// <summary>The bundled third-party notices, or why they cannot be shown.</summary>
public sealed record ThirdPartyNoticeContent(string Text, string StatusMessage, bool IsAvailable);

/// <summary>Reads the third-party notices file shipped beside the application.</summary>
public sealed class ThirdPartyNoticeReader
{
    public const string FileName = "THIRD-PARTY-NOTICES.txt";

    private readonly string _path;

    /// <summary>A null path reads the notices file beside the application.</summary>
    public ThirdPartyNoticeReader(string? path)
    {
        _path = path ?? Path.Combine(AppContext.BaseDirectory, FileName);
    }

    public ThirdPartyNoticeContent Read()
    {
        try
        {
            var text = File.ReadAllText(_path);
            if (!string.IsNullOrWhiteSpace(text))
                return new(text, "Third-party notices bundled with EDF Workbench.", true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return new(string.Empty, "The third-party notices are not available in this installation.", false);
    }
}
