using System.Text;

namespace EDFStudio.App.Export;

/// <summary>
/// Writes RFC 4180 rows (CRLF line ends, fields quoted only when they hold a comma, quote or line
/// break, quotes doubled) as UTF-8 without a byte order mark. The stream is left open: the export
/// session that owns it publishes it afterwards.
/// </summary>
public sealed class CsvExportWriter : IAsyncDisposable
{
    private readonly StreamWriter _writer;

    public CsvExportWriter(Stream output)
    {
        ArgumentNullException.ThrowIfNull(output);
        _writer = new StreamWriter(output, ExportFormatting.Utf8WithoutBom, bufferSize: 65536, leaveOpen: true)
        {
            NewLine = "\r\n"
        };
    }

    public Task WriteRowAsync(CancellationToken cancellationToken, params string[] fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var line = new StringBuilder();
        for (var i = 0; i < fields.Length; i++)
        {
            if (i > 0) line.Append(',');
            line.Append(Escape(fields[i]));
        }

        return _writer.WriteLineAsync(line, cancellationToken);
    }

    public Task FlushAsync(CancellationToken cancellationToken) => _writer.FlushAsync(cancellationToken);

    public ValueTask DisposeAsync() => _writer.DisposeAsync();

    private static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.IndexOfAny([',', '"', '\r', '\n']) < 0)
            return value ?? string.Empty;

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
