/*
 * Modal window that focuses its continue button once loaded. Clicking that button closes it with
 * DialogResult true, and Escape closes it with false after marking the key handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EDFStudio.App.Controls;

public partial class ObsoletePreviewDialog : Window
{
    public ObsoletePreviewDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => ContinueButton.Focus();
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Dialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        e.Handled = true;
        DialogResult = false;
    }
}
