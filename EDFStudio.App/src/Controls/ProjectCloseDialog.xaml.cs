/*
 * Modal prompt on closing a project: Save and Don't Save record Choice and close the window, and
 * any other close leaves Cancel.
 */
using System.Windows;
using EDFStudio.App.Projects;

namespace EDFStudio.App.Controls;

public partial class ProjectCloseDialog : Window
{
    public ProjectCloseDialog()
    {
        InitializeComponent();
        // Closed also fires after a button click, so ??= keeps that choice and only fills Cancel
        // when none was set.
        Closed += (_, _) => Choice ??= ProjectCloseChoice.Cancel;
    }

    public ProjectCloseChoice? Choice { get; private set; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Choice = ProjectCloseChoice.Save;
        DialogResult = true;
    }

    private void DontSave_Click(object sender, RoutedEventArgs e)
    {
        Choice = ProjectCloseChoice.DontSave;
        DialogResult = true;
    }
}
