/*
 * Modal window that focuses its update-check button on load and closes with DialogResult true when
 * that button is clicked.
 */
using System.Windows;

namespace EDFStudio.App.Controls;

public partial class PreviewNoticeDialog : Window
{
    public PreviewNoticeDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => CheckForUpdatesButton.Focus();
    }

    private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
