using System.Text.Json;

namespace EDFStudio.App.Workbench;

/// <summary>
/// The versioned wrapper the workbench layout is stored in: a small JSON object carrying the
/// envelope version and the dock's layout XML. <see cref="TryParse"/> reads one back and says
/// whether it can be applied.
/// </summary>
public sealed class WorkbenchLayoutEnvelope
{
    /// <summary>The envelope version this build writes and reads.</summary>
    public const int CurrentVersion = 1;

    private const string VersionProperty = "version";
    private const string LayoutProperty = "layout";

    private WorkbenchLayoutEnvelope(LayoutEnvelopeStatus status, string? layoutXml)
    {
        Status = status;
        LayoutXml = layoutXml;
    }

    public LayoutEnvelopeStatus Status { get; }

    /// <summary>The layout XML; set only when <see cref="Status"/> is Ok.</summary>
    public string? LayoutXml { get; }

    /// <summary>
    /// True when the envelope came from an older version and was converted. Version 1 is the
    /// only version so far, so nothing is migrated yet.
    /// </summary>
    public bool WasMigrated { get; }

    /// <summary>
    /// Reads an envelope. Null is Missing; text that is not a JSON object with an integer
    /// version is Corrupt; another version is UnsupportedVersion, whatever else it holds; the
    /// current version without a layout string is Corrupt.
    /// </summary>
    public static WorkbenchLayoutEnvelope TryParse(string? envelope)
    {
        if (envelope is null)
        {
            return new WorkbenchLayoutEnvelope(LayoutEnvelopeStatus.Missing, null);
        }

        try
        {
            using var document = JsonDocument.Parse(envelope);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(VersionProperty, out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var versionNumber))
            {
                return new WorkbenchLayoutEnvelope(LayoutEnvelopeStatus.Corrupt, null);
            }
            if (versionNumber != CurrentVersion)
            {
                return new WorkbenchLayoutEnvelope(LayoutEnvelopeStatus.UnsupportedVersion, null);
            }
            if (!root.TryGetProperty(LayoutProperty, out var layout)
                || layout.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(layout.GetString()))
            {
                return new WorkbenchLayoutEnvelope(LayoutEnvelopeStatus.Corrupt, null);
            }
            return new WorkbenchLayoutEnvelope(LayoutEnvelopeStatus.Ok, layout.GetString());
        }
        catch (JsonException)
        {
            return new WorkbenchLayoutEnvelope(LayoutEnvelopeStatus.Corrupt, null);
        }
    }

    /// <summary>Wraps <paramref name="layoutXml"/> in an envelope of the current version.</summary>
    public static string Serialize(string layoutXml)
    {
        ArgumentNullException.ThrowIfNull(layoutXml);
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            [VersionProperty] = CurrentVersion,
            [LayoutProperty] = layoutXml,
        });
    }
}
