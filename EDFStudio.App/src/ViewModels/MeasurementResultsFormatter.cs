/*
 * Turns one MeasurementResultsState snapshot into three outputs: panel sections, a plain-text
 * summary and a tab-separated table. BuildSections fixes the section order as instant, two-point,
 * then region. BuildSummaryText walks those same sections and prints each row's CopyValue, so the
 * summary follows the panel layout but uses full-precision numbers. BuildTsv reads the state
 * directly instead of the sections and writes lines only for resolved results, so loading, waiting
 * and error notes never reach the table. BuildClipboard pairs the summary and the table built from
 * the same state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using EDFStudio.Core.Measurements;

namespace EDFStudio.App.ViewModels;

/// <summary>
/// Deterministic, read-only formatting of a document's measurement results into
/// inspectable panel sections, a human-readable summary and a stable,
/// machine-readable tab-separated table. Copying uses full source-value
/// precision while the panel uses readable display precision.
/// </summary>
public static class MeasurementResultsFormatter
{
    /// <summary>Tab-separated header for the stable machine-readable export.</summary>
    public const string TsvHeader = "Document\tSection\tChannel\tMetric\tValue\tUnit\tContext";

    /// <summary>
    /// These titles are both the panel section headings and the Section column of the TSV, so
    /// renaming one changes the export format.
    /// </summary>
    private const string InstantSection = "Instant value";
    private const string TwoPointSection = "Two-point measurement";
    internal const string RegionSection = "Region statistics";

    /// <summary>Builds the three structured panel sections in a fixed order.</summary>
    public static IReadOnlyList<MeasurementResultsSection> BuildSections(
        MeasurementResultsState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return
        [
            InstantSectionModel(state),
            TwoPointSectionModel(state),
            RegionSectionModel(state),
        ];
    }

    /// <summary>
    /// Only the Resolved kind produces rows. Every other kind yields a section with no rows and a
    /// single note, and the default branch covers Empty and any unlisted kind.
    /// </summary>
    private static MeasurementResultsSection InstantSectionModel(MeasurementResultsState state)
    {
        InstantValueState s = state.Instant;
        switch (s.Kind)
        {
            case InstantValueKind.Resolved:
            {
                // The channel row is passed a null copy value. The sample index is prefixed with
                // "#" but is still flagged as numeric, so it is grouped with the measured
                // quantities.
                return new MeasurementResultsSection(
                    InstantSection,
                    new[]
                    {
                        new MeasurementResultRow(
                            "Channel", Channel(s.ChannelIndex, s.ChannelLabel), null),
                        QuantityRow("Sample time", s.ResolvedTimeSeconds, "s"),
                        new MeasurementResultRow(
                            "Sample index", "#" + s.SampleIndex.ToString(Inv), null, isNumeric: true),
                        QuantityRow("Value", s.Value, s.Unit),
                    },
                    "Nearest recorded sample.");
            }
            case InstantValueKind.Loading:
                return NoteSection(InstantSection, "Resolving the nearest sample…");
            case InstantValueKind.Unavailable:
                // Clean turns a null message into an empty string, so a missing message renders as
                // "Unavailable — " with nothing after the dash instead of throwing.
                return NoteSection(InstantSection, "Unavailable — " + Clean(s.Message));
            case InstantValueKind.Error:
                return NoteSection(InstantSection, "Error — " + Clean(s.Message));
            default:
                return NoteSection(InstantSection, "No instant value.");
        }
    }

    /// <summary>
    /// Merges the independent time-delta and amplitude-delta states into one section that shares a
    /// channel row.
    /// </summary>
    private static MeasurementResultsSection TwoPointSectionModel(MeasurementResultsState state)
    {
        TimeDeltaState t = state.TimeDelta;
        AmplitudeDeltaState a = state.AmplitudeDelta;

        // A waiting state on either side wins. If the time delta is resolved but the amplitude is
        // still waiting, only the waiting note is shown.
        if (t.Kind == TimeDeltaKind.Waiting || a.Kind == AmplitudeDeltaKind.Waiting)
        {
            return NoteSection(TwoPointSection, "Waiting for the second point.");
        }
        // A time delta that is not resolved together with an empty amplitude gives the generic
        // note. This also hides an Unavailable time message when there is no amplitude result.
        if (t.Kind != TimeDeltaKind.Resolved && a.Kind == AmplitudeDeltaKind.Empty)
        {
            return NoteSection(TwoPointSection, "No two-point measurement.");
        }

        var rows = new List<MeasurementResultRow>();
        // The channel row is skipped only when the index is negative and the label is empty. For
        // example, index -1 with label "ECG" still shows "ECG".
        if (state.TwoPointChannelIndex >= 0 || !string.IsNullOrEmpty(state.TwoPointChannelLabel))
        {
            rows.Add(new MeasurementResultRow(
                "Channel", Channel(state.TwoPointChannelIndex, state.TwoPointChannelLabel), null));
        }

        if (t.Kind == TimeDeltaKind.Resolved)
        {
            rows.Add(QuantityRow("First time", t.FirstSeconds, "s"));
            rows.Add(QuantityRow("Second time", t.SecondSeconds, "s"));
            // The signed delta keeps its direction, while Duration, added below it, is the
            // absolute value. A first time of 5 s and a second of 3 s give -2 s and 2 s.
            rows.Add(SignedQuantityRow(
                "Time delta (second − first)", t.DirectedSeconds, "s"));
            rows.Add(QuantityRow("Duration", t.AbsoluteSeconds, "s"));
        }
        else if (t.Kind == TimeDeltaKind.Unavailable)
        {
            rows.Add(new MeasurementResultRow(
                "Time delta", "unavailable — " + Clean(t.Message), null));
        }

        // AmplitudeDeltaKind.Empty adds nothing here, leaving only the time rows; Waiting never
        // reaches this switch because it returned above.
        switch (a.Kind)
        {
            case AmplitudeDeltaKind.Resolved:
                rows.Add(QuantityRow("First value", a.FirstValue, a.Unit));
                rows.Add(QuantityRow("Second value", a.SecondValue, a.Unit));
                rows.Add(SignedQuantityRow(
                    "Amplitude delta (second − first)", a.SignedDelta, a.Unit));
                rows.Add(QuantityRow("Amplitude magnitude", a.AbsoluteDelta, a.Unit));
                break;
            case AmplitudeDeltaKind.Loading:
                rows.Add(new MeasurementResultRow("Amplitude delta", "computing…", null));
                break;
            case AmplitudeDeltaKind.Unavailable:
                rows.Add(new MeasurementResultRow(
                    "Amplitude delta", "unavailable — " + Clean(a.Message), null));
                break;
        }

        // This fallback is reached when no channel row was added, the time delta is neither
        // resolved nor unavailable, and the amplitude kind is not one the switch handles.
        return rows.Count > 0
            ? new MeasurementResultsSection(TwoPointSection, rows)
            : NoteSection(TwoPointSection, "No two-point measurement.");
    }

    /// <summary>
    /// Non-resolved kinds return a note section early. Only Resolved breaks out of the switch to
    /// build the rows.
    /// </summary>
    private static MeasurementResultsSection RegionSectionModel(MeasurementResultsState state)
    {
        RegionStatisticsState r = state.RegionStatistics;
        switch (r.Kind)
        {
            case RegionStatisticsKind.Loading:
                return NoteSection(RegionSection, "Computing region statistics…");
            case RegionStatisticsKind.Unavailable:
                return NoteSection(RegionSection, "Unavailable — " + Clean(r.Message));
            case RegionStatisticsKind.Error:
                return NoteSection(RegionSection, "Error — " + Clean(r.Message));
            case RegionStatisticsKind.Resolved:
                break;
            default:
                return NoteSection(RegionSection, "No region statistics.");
        }

        var rows = new List<MeasurementResultRow>();
        // The region row carries a display string and a full-precision copy string with the same
        // layout. Only the number formatter differs between them.
        rows.Add(new MeasurementResultRow(
            "Region",
            $"{DisplayNum(r.RegionStartSeconds)} s to {DisplayNum(r.RegionEndSeconds)} s " +
                $"(duration {DisplayNum(r.RegionDurationSeconds)} s)",
            $"{FullNum(r.RegionStartSeconds)} s to {FullNum(r.RegionEndSeconds)} s " +
                $"(duration {FullNum(r.RegionDurationSeconds)} s)",
            isNumeric: true));

        // Each channel becomes one row whose value packs every statistic into a single string, for
        // example "n=500 min=… sd=… uV (excluded 2)". The unit appears once, after sd.
        foreach (ChannelStatisticsView view in r.Channels)
        {
            string label = Channel(view.ChannelIndex, view.Label);
            if (view.Status == ChannelStatisticsStatus.Resolved)
            {
                rows.Add(new MeasurementResultRow(
                    label,
                    $"n={view.Count.ToString(Inv)} " +
                    $"min={DisplayNum(view.Minimum)} max={DisplayNum(view.Maximum)} " +
                    $"mean={DisplayNum(view.Mean)} rms={DisplayNum(view.Rms)} p2p={DisplayNum(view.PeakToPeak)} " +
                    $"sd={DisplayNum(view.StandardDeviation)}{UnitSuffix(view.Unit)} " +
                    $"(excluded {view.ExcludedNonFinite.ToString(Inv)})",
                    $"n={view.Count.ToString(Inv)} " +
                    $"min={FullNum(view.Minimum)} max={FullNum(view.Maximum)} " +
                    $"mean={FullNum(view.Mean)} rms={FullNum(view.Rms)} p2p={FullNum(view.PeakToPeak)} " +
                    $"sd={FullNum(view.StandardDeviation)}{UnitSuffix(view.Unit)} " +
                    $"(excluded {view.ExcludedNonFinite.ToString(Inv)})",
                    isNumeric: true));
            }
            else
            {
                // The reason is the only text shown for an unresolved channel. Its statistics are
                // not shown.
                rows.Add(new MeasurementResultRow(
                    label, "unavailable — " + Clean(view.Reason), null));
            }
        }
        return new MeasurementResultsSection(RegionSection, rows);
    }

    /// <summary>
    /// Builds a section with no rows, so the note is the only content it shows.
    /// </summary>
    private static MeasurementResultsSection NoteSection(string title, string note) =>
        new(title, Array.Empty<MeasurementResultRow>(), note);

    /// <summary>Human-readable multi-line summary of the current measurements.</summary>
    public static string BuildSummaryText(MeasurementResultsState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Without a document the sections are never built, so the output is this single fixed
        // line.
        if (!state.HasDocument)
        {
            return "No active recording.";
        }

        var sb = new StringBuilder();
        // The header includes the full file path, which BuildTsv deliberately leaves out.
        sb.Append("Measurement results — ").Append(Clean(state.FileName)).Append('\n');
        sb.Append("Document: ").Append(Clean(state.FilePath)).Append('\n');

        // Reusing BuildSections keeps the summary's titles, order and row labels identical to the
        // panel.
        foreach (MeasurementResultsSection section in BuildSections(state))
        {
            sb.Append('\n').Append(section.Title).Append('\n');
            // In a section that has rows, a note is printed after the rows only when it is
            // present. A section without rows always has a note from NoteSection.
            if (section.HasRows)
            {
                foreach (MeasurementResultRow row in section.Rows)
                {
                    // Rows print CopyValue, not Value, so numbers appear at full precision instead
                    // of the rounded panel form.
                    sb.Append("  ").Append(row.Label).Append(": ").Append(row.CopyValue).Append('\n');
                }
                if (!string.IsNullOrEmpty(section.Note))
                {
                    sb.Append("  ").Append(section.Note).Append('\n');
                }
            }
            else
            {
                sb.Append("  ").Append(section.Note).Append('\n');
            }
        }
        // Removes the newline after the last section so the text does not end with a blank line.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Stable tab-separated export: header plus one row per scalar result.
    /// Uses full source-value precision (not the panel display precision) and
    /// contains no absolute document path.
    /// </summary>
    public static string BuildTsv(MeasurementResultsState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var sb = new StringBuilder();
        // The header is always written, so an output with no document or no resolved results still
        // parses as an empty table.
        sb.Append(TsvHeader).Append('\n');
        if (!state.HasDocument)
        {
            return sb.ToString().TrimEnd('\n');
        }

        // Only the file name identifies the document in every data line.
        string doc = Clean(state.FileName);

        // The instant lines are written in the order Value, Sample time, Sample index, which
        // differs from the panel order. Their sample time unit is fixed to "s".
        if (state.Instant.Kind == InstantValueKind.Resolved)
        {
            InstantValueState i = state.Instant;
            string channel = Channel(i.ChannelIndex, i.ChannelLabel);
            AppendTsv(sb, doc, InstantSection, channel, "Value",
                FullNum(i.Value), i.Unit, "nearest recorded sample");
            AppendTsv(sb, doc, InstantSection, channel, "Sample time",
                FullNum(i.ResolvedTimeSeconds), "s", "");
            AppendTsv(sb, doc, InstantSection, channel, "Sample index",
                i.SampleIndex.ToString(Inv), "", "");
        }

        // With index -1 and an empty label, Channel returns the placeholder "Channel", so the
        // channel column is never blank for two-point lines.
        string pointChannel = Channel(state.TwoPointChannelIndex, state.TwoPointChannelLabel);
        if (state.TimeDelta.Kind == TimeDeltaKind.Resolved)
        {
            TimeDeltaState t = state.TimeDelta;
            AppendTsv(sb, doc, TwoPointSection, pointChannel, "First time",
                FullNum(t.FirstSeconds), "s", "");
            AppendTsv(sb, doc, TwoPointSection, pointChannel, "Second time",
                FullNum(t.SecondSeconds), "s", "");
            // The metric name uses an ASCII hyphen here, while the panel label uses a minus sign.
            AppendTsv(sb, doc, TwoPointSection, pointChannel, "Time delta (second-first)",
                FullSigned(t.DirectedSeconds), "s", "");
            AppendTsv(sb, doc, TwoPointSection, pointChannel, "Duration",
                FullNum(t.AbsoluteSeconds), "s", "");
        }
        if (state.AmplitudeDelta.Kind == AmplitudeDeltaKind.Resolved)
        {
            AmplitudeDeltaState d = state.AmplitudeDelta;
            AppendTsv(sb, doc, TwoPointSection, pointChannel, "First value",
                FullNum(d.FirstValue), d.Unit, "");
            AppendTsv(sb, doc, TwoPointSection, pointChannel, "Second value",
                FullNum(d.SecondValue), d.Unit, "");
            AppendTsv(sb, doc, TwoPointSection, pointChannel, "Amplitude delta (second-first)",
                FullSigned(d.SignedDelta), d.Unit, "");
            AppendTsv(sb, doc, TwoPointSection, pointChannel, "Amplitude magnitude",
                FullNum(d.AbsoluteDelta), d.Unit, "");
        }

        // The region bounds go on lines with an empty channel column. Each channel then gets its
        // own block of lines.
        if (state.RegionStatistics.Kind == RegionStatisticsKind.Resolved)
        {
            RegionStatisticsState r = state.RegionStatistics;
            AppendTsv(sb, doc, RegionSection, "", "Region start",
                FullNum(r.RegionStartSeconds), "s", "");
            AppendTsv(sb, doc, RegionSection, "", "Region end",
                FullNum(r.RegionEndSeconds), "s", "");
            AppendTsv(sb, doc, RegionSection, "", "Region duration",
                FullNum(r.RegionDurationSeconds), "s", "");
            foreach (ChannelStatisticsView view in r.Channels)
            {
                string channel = Channel(view.ChannelIndex, view.Label);
                if (view.Status == ChannelStatisticsStatus.Resolved)
                {
                    // Counts use "samples" as their unit. The statistics use the channel's own
                    // unit.
                    AppendTsv(sb, doc, RegionSection, channel, "Count",
                        view.Count.ToString(Inv), "samples", "");
                    AppendTsv(sb, doc, RegionSection, channel, "Excluded non-finite",
                        view.ExcludedNonFinite.ToString(Inv), "samples", "");
                    AppendTsv(sb, doc, RegionSection, channel, "Minimum",
                        FullNum(view.Minimum), view.Unit, "");
                    AppendTsv(sb, doc, RegionSection, channel, "Maximum",
                        FullNum(view.Maximum), view.Unit, "");
                    AppendTsv(sb, doc, RegionSection, channel, "Mean",
                        FullNum(view.Mean), view.Unit, "");
                    AppendTsv(sb, doc, RegionSection, channel, "RMS",
                        FullNum(view.Rms), view.Unit, "");
                    AppendTsv(sb, doc, RegionSection, channel, "Peak-to-peak",
                        FullNum(view.PeakToPeak), view.Unit, "");
                    AppendTsv(sb, doc, RegionSection, channel, "Standard deviation",
                        FullNum(view.StandardDeviation), view.Unit, "");
                }
                else
                {
                    // An unresolved channel gets one Status line, and its cleaned reason goes into
                    // the Context column.
                    AppendTsv(sb, doc, RegionSection, channel, "Status", "unavailable",
                        "", Clean(view.Reason));
                }
            }
        }

        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Builds the explicitly requested copy payload: full-precision human
    /// summary plus the stable machine-readable TSV table from one coherent
    /// state snapshot. Nothing is implied about writing to the clipboard.
    /// </summary>
    public static MeasurementClipboardPayload BuildClipboard(MeasurementResultsState state) =>
        new(BuildSummaryText(state), BuildTsv(state));

    /// <summary>
    /// Writes one line of seven tab-separated fields ending in a newline. Channel, unit and context
    /// are cleaned here, the caller has already cleaned doc, and section and metric come from fixed
    /// text.
    /// </summary>
    private static void AppendTsv(
        StringBuilder sb, string doc, string section, string channel, string metric,
        string value, string unit, string context)
    {
        sb.Append(doc).Append('\t')
          .Append(section).Append('\t')
          .Append(Clean(channel)).Append('\t')
          .Append(metric).Append('\t')
          .Append(value).Append('\t')
          .Append(Clean(unit)).Append('\t')
          .Append(Clean(context))
          .Append('\n');
    }

    /// <summary>
    /// Examples: (3, "Fp1") gives "CH3 Fp1", (3, "") gives "CH3", (-1, "") gives "Channel", and
    /// (-1, "Fp1") gives "Fp1".
    /// </summary>
    private static string Channel(int index, string label)
    {
        string name = Clean(label);
        if (index < 0)
        {
            return name.Length > 0 ? name : "Channel";
        }
        return name.Length > 0
            ? "CH" + index.ToString(Inv) + " " + name
            : "CH" + index.ToString(Inv);
    }

    /// <summary>
    /// Both the display string and the copy string get the same unit suffix. Only the number
    /// precision differs between them.
    /// </summary>
    private static MeasurementResultRow QuantityRow(string label, double value, string unit)
    {
        string unitSuffix = UnitSuffix(unit);
        return new MeasurementResultRow(
            label, DisplayNum(value) + unitSuffix, FullNum(value) + unitSuffix, isNumeric: true);
    }

    /// <summary>
    /// Like QuantityRow, but uses the signed formatters for values where the sign carries
    /// direction.
    /// </summary>
    private static MeasurementResultRow SignedQuantityRow(string label, double value, string unit)
    {
        string unitSuffix = UnitSuffix(unit);
        return new MeasurementResultRow(
            label,
            DisplaySigned(value) + unitSuffix,
            FullSigned(value) + unitSuffix,
            isNumeric: true);
    }

    /// <summary>Readable panel precision (full precision lives in CopyValue).</summary>
    private static string DisplayNum(double value) =>
        EDFStudio.Rendering.NumericPresentationPolicy.Display(value);

    private static string DisplaySigned(double value) =>
        EDFStudio.Rendering.NumericPresentationPolicy.DisplaySigned(value);

    /// <summary>Full source-value precision for copy/export paths.</summary>
    private static string FullNum(double value) =>
        EDFStudio.Rendering.NumericPresentationPolicy.FullPrecision(value);

    private static string FullSigned(double value) =>
        EDFStudio.Rendering.NumericPresentationPolicy.FullPrecisionSigned(value);

    /// <summary>
    /// The suffix includes its leading space. A blank unit gives, for example, "2.5 unit not
    /// specified" instead of a bare number.
    /// </summary>
    private static string UnitSuffix(string unit) =>
        string.IsNullOrWhiteSpace(unit) ? " unit not specified" : " " + unit.Trim();

    /// <summary>
    /// Null or empty text becomes an empty string, so callers can concatenate the result without
    /// null checks.
    /// </summary>
    private static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        // Keep values single-field in the TSV by neutralizing delimiters and newlines.
        return text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    /// Used for integer formatting so that counts and indices do not depend on the current culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
