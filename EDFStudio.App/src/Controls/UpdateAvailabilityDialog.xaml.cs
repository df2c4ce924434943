/*
 * Fills a modal window from an UpdateAvailabilityPresentation so the user can decide on an offered
 * update. It shows the importance notice only for critical updates and the Skip button only when
 * skipping is allowed, and it focuses Download on load. The Download and Skip handlers record the
 * choice in Action and close with a true result.
 */
using System.Windows;
using EDFStudio.App.Updates;

namespace EDFStudio.App.Controls;

/// <summary>Explicit reviewed-update decision surface.</summary>
public partial class UpdateAvailabilityDialog : Window
{
    public UpdateAvailabilityDialog(UpdateAvailabilityPresentation presentation)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        InitializeComponent();
        InstalledVersionText.Text = presentation.InstalledVersion;
        OfferedVersionText.Text = presentation.OfferedVersion;
        PublicationDateText.Text = presentation.PublicationDate;
        DownloadSizeText.Text = presentation.DownloadSize;
        ReleaseNotesText.Text = presentation.ReleaseNotes;
        ImportanceText.Visibility = presentation.IsCritical ? Visibility.Visible : Visibility.Collapsed;
        SkipButton.Visibility = presentation.CanSkip ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => DownloadButton.Focus();
    }
    /// <summary>
    /// Read it only after a true dialog result. Closing any other way leaves it at the enum's
    /// default value.
    /// </summary>
    public UpdateAvailabilityAction Action { get; private set; }
    private void Download_Click(object sender, RoutedEventArgs e) { Action = UpdateAvailabilityAction.Download; DialogResult = true; }
    private void Skip_Click(object sender, RoutedEventArgs e) { Action = UpdateAvailabilityAction.SkipVersion; DialogResult = true; }
}
