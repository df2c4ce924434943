/*
 * Produces one flat list of metadata rows that joins the inspected channel with the recording-wide
 * metadata. Channel rows come first, built by AddChannelRows from ChannelMetadataPresenter's
 * groups, followed by every row of RecordingMetadataPresenter.Build. Each copied row gets a
 * prefixed id and keeps its values through Clone.
 */
using EDFStudio.Core.Edf;

namespace EDFStudio.App.ViewModels;

public static class RecordingInformationPresenter
{
    public static IReadOnlyList<MetadataPropertyRow> Build(
        RecordingMetadata recording,
        int channelCount,
        ChannelMetadataInspection inspection)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(inspection);

        var rows = new List<MetadataPropertyRow>();
        AddChannelRows(rows, inspection);

        var recordingGroups = RecordingMetadataPresenter.Build(recording, channelCount);
        foreach (var row in recordingGroups.SelectMany(group => group.Rows))
        {
            rows.Add(Clone(row, $"recording:{row.Id}", row.Label));
        }

        return rows;
    }

    private static void AddChannelRows(
        List<MetadataPropertyRow> rows,
        ChannelMetadataInspection inspection)
    {
        // Any inspection other than a single channel yields one unavailable placeholder row and no
        // channel: rows, and a blank message falls back to the default prompt.
        if (inspection.Kind != ChannelInspectionKind.Single)
        {
            var message = string.IsNullOrWhiteSpace(inspection.Message)
                ? "Select a channel to inspect its metadata."
                : inspection.Message;
            rows.Add(new MetadataPropertyRow
            {
                Id = "channel",
                Label = "Channel",
                DisplayValue = message,
                CopyValue = message,
                IsAvailable = false
            });
            return;
        }

        // A blank label is shown as "Not specified" and marks the row unavailable.
        var label = string.IsNullOrWhiteSpace(inspection.Label) ? "Not specified" : inspection.Label;
        rows.Add(new MetadataPropertyRow
        {
            Id = "channel",
            Label = "Channel",
            DisplayValue = label,
            CopyValue = label,
            IsAvailable = label != "Not specified"
        });

        foreach (var row in ChannelMetadataPresenter.Build(inspection).SelectMany(group => group.Rows))
        {
            // The label row is dropped because the leading channel row already shows it.
            if (row.Id == "label")
            {
                continue;
            }

            rows.Add(Clone(row, $"channel:{row.Id}", FlatChannelLabel(row)));
        }
    }

    /// <summary>
    /// Only the four range ids are renamed to spelled-out labels, and every other row keeps its
    /// presenter label.
    /// </summary>
    private static string FlatChannelLabel(MetadataPropertyRow row) =>
        row.Id switch
        {
            "phys-min" => "Physical minimum",
            "phys-max" => "Physical maximum",
            "dig-min" => "Digital minimum",
            "dig-max" => "Digital maximum",
            _ => row.Label
        };

    /// <summary>
    /// Copies the display, copy, availability, numeric and unit values unchanged and replaces only
    /// the id and label.
    /// </summary>
    private static MetadataPropertyRow Clone(MetadataPropertyRow row, string id, string label) => new()
    {
        Id = id,
        Label = label,
        DisplayValue = row.DisplayValue,
        CopyValue = row.CopyValue,
        IsAvailable = row.IsAvailable,
        IsNumeric = row.IsNumeric,
        Unit = row.Unit
    };
}
