/*
 * Builds an immutable, display-ready snapshot of one channel's metadata, or a message-only state
 * when no channel or several channels are selected. The constructor is private, so the three
 * static factories are the only way in. ForChannel formats every field to a string once. It
 * replaces blank text with a placeholder and assembles a newline-separated DetailsText from the
 * full-precision numbers. The empty and multi-selection factories set only Header and Message, so
 * consumers should check Kind before reading channel fields.
 */
namespace EDFStudio.App.ViewModels;

/// <summary>The currently selected channel, or an explicit empty/multiple-selection state.</summary>
public enum ChannelInspectionKind
{
    Empty,
    MultiSelection,
    Single,
}

public sealed class ChannelMetadataInspection
{
    public const string NotSpecified = "Not specified";

    private ChannelMetadataInspection(ChannelInspectionKind kind)
    {
        Kind = kind;
    }

    public ChannelInspectionKind Kind { get; }

    public string Header { get; private init; } = string.Empty;

    public string Message { get; private init; }

    public int? ChannelIndex { get; private init; }

    public string Label { get; private init; }

    public string Unit { get; private init; }

    public string SampleRate { get; private init; }

    public string SampleRateFullPrecision { get; private init; }

    public string SamplesPerRecord { get; private init; }

    public string? TotalSamples { get; private init; }

    public string PhysicalMinimum { get; private init; }

    public string PhysicalMaximum { get; private init; }

    public string PhysicalMinimumFullPrecision { get; private init; }

    public string PhysicalMaximumFullPrecision { get; private init; }

    public string DigitalMinimum { get; private init; }

    public string DigitalMaximum { get; private init; }

    public string Transducer { get; private init; }

    public string Prefiltering { get; private init; }

    public bool IsAnnotation { get; private init; }

    public string AnnotationStatus { get; private init; }

    public string DetailsText { get; private init; } = string.Empty;

    public static ChannelMetadataInspection EmptyState(string message) =>
        new(ChannelInspectionKind.Empty) { Header = "No channel", Message = message };

    /// <summary>
    /// With selectedCount 3 the message reads "3 channels selected. Select a single channel to
    /// inspect its metadata."
    /// </summary>
    public static ChannelMetadataInspection MultiSelectionState(int selectedCount) =>
        new(ChannelInspectionKind.MultiSelection)
        {
            Header = "Multiple channels",
            Message = $"{selectedCount} channels selected. Select a single channel to inspect its metadata."
        };

    public static ChannelMetadataInspection ForChannel(EDFStudio.Core.Edf.ChannelMetadata channel)
    {
        ArgumentNullException.ThrowIfNull(channel);

        var label = Text(channel.Label);
        // A blank dimension becomes "unit not specified" rather than NotSpecified, because the
        // unit is also appended after the physical limits in DetailsText, for example "Physical
        // minimum: <value> unit not specified".
        var unit = string.IsNullOrWhiteSpace(channel.PhysicalDimension)
            ? "unit not specified"
            : channel.PhysicalDimension.Trim();
        // Each number is formatted twice: the Number form fills the shown properties and the
        // FullNumber form feeds DetailsText and the FullPrecision properties.
        var sampleRate = Number(channel.SampleRate);
        var sampleRateFull = FullNumber(channel.SampleRate);
        // Invariant culture keeps integer text independent of the user's locale.
        var samplesPerRecord = channel.SamplesPerRecord.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A zero or negative total gives null rather than "0", so the total can be left out
        // instead of shown as zero.
        string? totalSamples = channel.TotalSamples > 0
            ? channel.TotalSamples.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null;
        var minimum = Number(channel.PhysicalMinimum);
        var maximum = Number(channel.PhysicalMaximum);
        var minimumFull = FullNumber(channel.PhysicalMinimum);
        var maximumFull = FullNumber(channel.PhysicalMaximum);
        var digitalMinimum = channel.DigitalMinimum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var digitalMaximum = channel.DigitalMaximum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var transducer = Text(channel.TransducerType);
        var prefiltering = Text(channel.Prefiltering);
        var annotation = channel.IsAnnotation ? "Yes — annotation channel" : "No";

        // Lines are joined with '\n' and have no trailing newline. The sample rate gets a " Hz"
        // suffix, and samples per record and the total sample count are not included.
        var details = new System.Text.StringBuilder()
            .Append("Label: ").Append(label).Append('\n')
            .Append("Unit: ").Append(unit).Append('\n')
            .Append("Sample rate: ").Append(sampleRateFull).Append(" Hz\n")
            .Append("Physical minimum: ").Append(minimumFull).Append(' ').Append(unit).Append('\n')
            .Append("Physical maximum: ").Append(maximumFull).Append(' ').Append(unit).Append('\n')
            .Append("Digital minimum: ").Append(digitalMinimum).Append('\n')
            .Append("Digital maximum: ").Append(digitalMaximum).Append('\n')
            .Append("Transducer: ").Append(transducer).Append('\n')
            .Append("Prefiltering: ").Append(prefiltering).Append('\n')
            .Append("Annotation channel: ").Append(annotation)
            .ToString();

        // A blank label yields the header "Channel Not specified", since label already holds the
        // placeholder.
        return new ChannelMetadataInspection(ChannelInspectionKind.Single)
        {
            Header = "Channel " + label,
            ChannelIndex = channel.Index,
            Label = label,
            Unit = unit,
            SampleRate = sampleRate,
            SampleRateFullPrecision = sampleRateFull,
            SamplesPerRecord = samplesPerRecord,
            TotalSamples = totalSamples,
            PhysicalMinimum = minimum,
            PhysicalMaximum = maximum,
            PhysicalMinimumFullPrecision = minimumFull,
            PhysicalMaximumFullPrecision = maximumFull,
            DigitalMinimum = digitalMinimum,
            DigitalMaximum = digitalMaximum,
            Transducer = transducer,
            Prefiltering = prefiltering,
            IsAnnotation = channel.IsAnnotation,
            AnnotationStatus = annotation,
            DetailsText = details,
        };
    }

    /// <summary>
    /// Trims surrounding whitespace and maps null, empty or whitespace-only text to NotSpecified,
    /// for example "  EEG Fz " becomes "EEG Fz".
    /// </summary>
    private static string Text(string? value) =>
        string.IsNullOrWhiteSpace(value) ? NotSpecified : value.Trim();

    /// <summary>
    /// Formatting is delegated to the rendering library's NumericPresentationPolicy, so these
    /// strings match how values are shown elsewhere.
    /// </summary>
    private static string Number(double value) =>
        EDFStudio.Rendering.NumericPresentationPolicy.Display(value);

    private static string FullNumber(double value) =>
        EDFStudio.Rendering.NumericPresentationPolicy.FullPrecision(value);
}
