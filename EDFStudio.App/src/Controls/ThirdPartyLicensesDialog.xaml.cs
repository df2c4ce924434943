/*
 * Shows the bundled third-party notice text with a case-insensitive search that moves forward from
 * the last match. _searchStart carries the position between calls, so each Find Next click or F3
 * press continues from there and wraps to the start once. Ctrl+F jumps to the search box. When the
 * content is not available, the status text becomes an assertive live region so screen readers
 * announce it at once.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using EDFStudio.App.Services;

namespace EDFStudio.App.Controls;

public partial class ThirdPartyLicensesDialog : Window
{
    /// <summary>
    /// Index in the notice text where the next search begins. It is set just past each match and
    /// reset to 0 when nothing is found.
    /// </summary>
    private int _searchStart;

    public ThirdPartyLicensesDialog(ThirdPartyNoticeContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        InitializeComponent();
        NoticeTextBox.Text = content.Text;
        StatusText.Text = content.StatusMessage;
        if (!content.IsAvailable)
            AutomationProperties.SetLiveSetting(StatusText, AutomationLiveSetting.Assertive);
        Loaded += (_, _) => SearchTextBox.Focus();
    }

    private void FindNext_Click(object sender, RoutedEventArgs e) => FindNext();

    private void FindNext()
    {
        var query = SearchTextBox.Text.Trim();
        if (query.Length == 0)
        {
            StatusText.Text = "Enter text to search the bundled notices.";
            SearchTextBox.Focus();
            return;
        }

        // For example, with text "abc abc" and query "abc", the first search finds 0 and
        // _searchStart becomes 3. The next finds 4 and _searchStart becomes 7. A search from 7
        // finds nothing and wraps back to 0.
        var index = NoticeTextBox.Text.IndexOf(query, _searchStart, StringComparison.CurrentCultureIgnoreCase);
        // The wrap search only runs when the search did not start at 0, because a search from 0
        // has already covered the whole text.
        if (index < 0 && _searchStart > 0)
            index = NoticeTextBox.Text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
        if (index < 0)
        {
            _searchStart = 0;
            StatusText.Text = $"No match for “{query}”.";
            return;
        }

        NoticeTextBox.Focus();
        NoticeTextBox.Select(index, query.Length);
        NoticeTextBox.ScrollToLine(NoticeTextBox.GetLineIndexFromCharacterIndex(index));
        // query.Length is the trimmed length, matching what IndexOf searched for.
        _searchStart = index + query.Length;
        StatusText.Text = "Match selected.";
    }

    /// <summary>
    /// A preview handler on the window catches these keys whichever child has focus. Ctrl+F matches
    /// only with Ctrl alone, and Handled stops the key from going further.
    /// </summary>
    private void Dialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchTextBox.Focus();
            SearchTextBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.F3)
        {
            FindNext();
            e.Handled = true;
        }
    }
}
