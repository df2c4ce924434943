/*
 * When Export is clicked, this dialog records whether the identification check box is ticked and
 * closes with a true dialog result.
 */
using System.Windows;

namespace EDFStudio.App.Controls;

public partial class MetadataExportDialog : Window
{
    public bool IncludeSensitiveIdentification { get; private set; }

    public MetadataExportDialog()
    {
        InitializeComponent();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        IncludeSensitiveIdentification = IncludeIdentificationCheckBox.IsChecked == true;
        DialogResult = true;
    }
}
