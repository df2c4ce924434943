/*
 * A modal window lets the user pick an export scope and a provenance filter, previews how many
 * annotations that pair yields, and closes with a true dialog result when Export is pressed. The
 * constructor keeps the three annotation lists, fills both combo boxes with labelled choices,
 * selects the first of each and then refreshes the summary. After the dialog returns true, callers
 * read Scope and Provenance.
 */
using System.Windows;
using EDFStudio.App.ViewModels;

namespace EDFStudio.App.Controls;

/// <summary>Choose which annotation snapshot feeds the export or report pipeline.</summary>
public partial class AnnotationExportDialog : Window
{
    private readonly IReadOnlyList<AnnotationBrowserItem> _all;
    private readonly IReadOnlyList<AnnotationBrowserItem> _filtered;
    private readonly IReadOnlyList<AnnotationBrowserItem> _selected;

    public AnnotationExportDialog(
        IReadOnlyList<AnnotationBrowserItem> all,
        IReadOnlyList<AnnotationBrowserItem> filtered,
        IReadOnlyList<AnnotationBrowserItem> selected)
    {
        InitializeComponent();
        _all = all;
        _filtered = filtered;
        _selected = selected;
        // Each scope label embeds its list's count at construction time, e.g. three selected rows
        // gives "Selected annotations (3)".
        ScopeBox.ItemsSource = new[]
        {
            new Choice<AnnotationExportScope>(AnnotationExportScope.All, $"All annotations ({all.Count})"),
            new Choice<AnnotationExportScope>(AnnotationExportScope.Filtered, $"Current filtered results ({filtered.Count})"),
            new Choice<AnnotationExportScope>(AnnotationExportScope.Selected, $"Selected annotations ({selected.Count})"),
        };
        ProvenanceBox.ItemsSource = new[]
        {
            new Choice<AnnotationExportProvenance>(AnnotationExportProvenance.Both, "Recording and user-created"),
            new Choice<AnnotationExportProvenance>(AnnotationExportProvenance.RecordingOnly, "Recording only"),
            new Choice<AnnotationExportProvenance>(AnnotationExportProvenance.UserOnly, "User-created only"),
        };
        // Index 0 makes All and Both the defaults, so Scope and Provenance hold them even if the
        // user changes nothing.
        ScopeBox.SelectedIndex = 0;
        ProvenanceBox.SelectedIndex = 0;
        UpdateSummary();
    }

    /// <summary>
    /// Set only by UpdateSummary, so it reflects the last combination previewed.
    /// </summary>
    public AnnotationExportScope Scope { get; private set; }

    public AnnotationExportProvenance Provenance { get; private set; }

    private void ChoiceChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        UpdateSummary();

    private void UpdateSummary()
    {
        // Returns early while either box has no Choice selected, leaving Scope, Provenance and the
        // summary unchanged.
        if (ScopeBox.SelectedItem is not Choice<AnnotationExportScope> scope
            || ProvenanceBox.SelectedItem is not Choice<AnnotationExportProvenance> provenance)
            return;

        Scope = scope.Value;
        Provenance = provenance.Value;
        // The recording count is derived as the remainder, e.g. 10 rows with 4 user-created shows
        // 6 recording.
        var rows = AnnotationExportProjector.CreateSnapshot(Scope, Provenance, _all, _filtered, _selected);
        var user = rows.Count(x => x.IsUserAnnotation);
        SummaryText.Text = $"{rows.Count} annotations will be exported: {rows.Count - user} recording, {user} user-created.";
        // An empty snapshot disables Export, so the user can't confirm an export of zero
        // annotations.
        ExportButton.IsEnabled = rows.Count > 0;
    }

    /// <summary>
    /// Setting DialogResult closes the window and makes ShowDialog return true.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>
    /// Pairs a value with the label shown for it.
    /// </summary>
    private sealed record Choice<T>(T Value, string DisplayName);
}
