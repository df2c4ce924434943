/*
 * Collects which report sections to generate and whether to include identification, and enables
 * Generate only while at least one section box is checked. On Generate it stores the choices in
 * Options and closes with a true result. Options starts with no sections and no identification, so
 * a caller that reads it after a cancel gets an empty choice.
 */
using System.Collections.Generic;
using System.Windows;
using EDFStudio.App.Export;

namespace EDFStudio.App.Controls;

public partial class ReportOptionsDialog : Window
{
    public RecordingReportOptions Options { get; private set; } = new(Array.Empty<ReportSection>(), false);

    public ReportOptionsDialog()
    {
        InitializeComponent();
        UpdateValidation();
    }

    /// <summary>
    /// Builds the list in a fixed order (Metadata, Waveform, Annotations, Measurements) whatever
    /// order the boxes were ticked in. A null IsChecked counts as unchecked.
    /// </summary>
    private IReadOnlyList<ReportSection> SelectedSections()
    {
        var sections = new List<ReportSection>();
        if (MetadataSectionBox.IsChecked == true) sections.Add(ReportSection.Metadata);
        if (WaveformSectionBox.IsChecked == true) sections.Add(ReportSection.Waveform);
        if (AnnotationsSectionBox.IsChecked == true) sections.Add(ReportSection.Annotations);
        if (MeasurementsSectionBox.IsChecked == true) sections.Add(ReportSection.Measurements);
        return sections;
    }

    private void Section_Changed(object sender, RoutedEventArgs e)
        => UpdateValidation();

    private void UpdateValidation()
    {
        // Returns early if called before these named controls exist, such as from a check-box
        // event raised while InitializeComponent is still loading the XAML.
        if (GenerateButton == null || SectionValidationText == null) return;
        var anySectionSelected = SelectedSections().Count > 0;
        GenerateButton.IsEnabled = anySectionSelected;
        SectionValidationText.Visibility = anySectionSelected
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        var sections = SelectedSections();
        // The list is checked again here, so Options is never set with no sections; the click only
        // refreshes the warning.
        if (sections.Count == 0)
        {
            UpdateValidation();
            return;
        }

        Options = new RecordingReportOptions(
            sections,
            IncludeIdentificationBox.IsChecked == true);
        DialogResult = true;
    }
}
