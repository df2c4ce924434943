/*
 * Modal recovery prompt: Restore and Discard record Choice and close the window, and any other
 * close leaves NotNow.
 */
using System.Windows;

namespace EDFStudio.App.Controls;

public partial class ProjectRecoveryDialog : Window
{
    public ProjectRecoveryDialog()
    {
        InitializeComponent();
        // Closed also fires after a button click, so ??= keeps that choice and only fills NotNow
        // when none was set.
        Closed += (_, _) => Choice ??= ProjectRecoveryChoice.NotNow;
    }

    public ProjectRecoveryChoice? Choice { get; private set; }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        Choice = ProjectRecoveryChoice.Restore;
        DialogResult = true;
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        Choice = ProjectRecoveryChoice.Discard;
        DialogResult = true;
    }
}
