/*
 * Shows an about window that fills its text blocks from an ApplicationAboutInfo, opens the product
 * website through the shell, and opens a third-party licenses dialog owned by this window.
 */
using System.Windows;
using EDFStudio.App.Services;

namespace EDFStudio.App.Controls;

public partial class AboutDialog : Window
{
    private readonly ApplicationAboutInfo _info;

    public AboutDialog(ApplicationAboutInfo info)
    {
        // Checked before InitializeComponent so a null info fails before any controls are built;
        // the field is kept for Website_Click.
        _info = info ?? throw new ArgumentNullException(nameof(info));
        InitializeComponent();

        ProductNameText.Text = info.ProductName;
        VersionText.Text = info.VersionDisplay;
        CopyrightText.Text = info.Copyright;
        // Only the displayed text drops a trailing slash; the click handler still launches the
        // unmodified AbsoluteUri.
        WebsiteText.Text = info.Website.AbsoluteUri.TrimEnd('/');

        Loaded += (_, _) => CloseButton.Focus();
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell pass the URL to its registered handler; without it,
            // Process.Start would try to run the URL as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_info.Website.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(
                this,
                "The website could not be opened. Please try again later.",
                "EDF Workbench",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void ThirdPartyLicenses_Click(object sender, RoutedEventArgs e)
    {
        var reader = new ThirdPartyNoticeReader(null);
        var text = reader.Read();
        var dialog = new ThirdPartyLicensesDialog(text) { Owner = this };
        dialog.ShowDialog();
    }
}
