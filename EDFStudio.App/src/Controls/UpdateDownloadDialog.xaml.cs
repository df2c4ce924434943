/*
 * Starts a package download through IUpdatePackageDownloader when the window loads and shows
 * progress as it arrives. When the download ends, it offers Install, Retry or Close depending on
 * the result. _cancellation is non-null only while a download is running. The Cancel button and
 * closing the window cancel it, and Cancel with no download running closes the dialog with false.
 * Package is copied from the result, and Install closes with true only when it is set.
 */
using System.Windows;
using EDFStudio.App.Updates;

namespace EDFStudio.App.Controls;

public partial class UpdateDownloadDialog : Window
{
    private readonly UpdateRelease _release;
    private readonly IUpdatePackageDownloader _downloader;
    /// <summary>
    /// Created just before DownloadAsync and disposed and nulled right after it returns, so
    /// non-null means a download is in progress.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private bool _finished;

    public UpdateDownloadDialog(UpdateRelease release, IUpdatePackageDownloader downloader)
    {
        _release = release ?? throw new ArgumentNullException(nameof(release));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        InitializeComponent();
        Loaded += async (_, _) => await StartAsync();
        // Closing during a download cancels the token. After completion the field is null and
        // nothing happens.
        Closing += (_, _) => _cancellation?.Cancel();
    }

    public VerifiedUpdatePackage? Package { get; private set; }

    private async Task StartAsync()
    {
        // Returns while a download is running, so Retry cannot start a second one. The first call
        // passes because _cancellation starts out null.
        if (!_finished && _cancellation != null) return;
        _finished = false;
        Package = null;
        RetryButton.Visibility = Visibility.Collapsed;
        InstallButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Visible;
        CancelButton.Content = "_Cancel";
        StatusText.Text = "Starting secure download…";
        DownloadProgress.IsIndeterminate = true;
        DownloadProgress.Value = 0;
        SizeText.Text = string.Empty;
        _cancellation = new CancellationTokenSource();
        // Progress<T> created here captures the UI synchronization context, so ShowProgress runs
        // on the UI thread and can touch controls.
        var progress = new Progress<UpdateDownloadProgress>(ShowProgress);
        var result = await _downloader.DownloadAsync(_release, progress, _cancellation.Token);
        _cancellation.Dispose();
        _cancellation = null;
        _finished = true;
        StatusText.Text = result.UserMessage;
        Package = result.Package;
        if (result.Success)
        {
            DownloadProgress.IsIndeterminate = false;
            DownloadProgress.Value = 100;
            InstallButton.Visibility = Visibility.Visible;
            CancelButton.Content = "_Later";
            InstallButton.Focus();
        }
        else
        {
            DownloadProgress.IsIndeterminate = false;
            // Retry is offered only for TemporaryFailure and SecurityRejected. Any other failure
            // leaves only Close.
            RetryButton.Visibility = result.Status is UpdateDownloadStatus.TemporaryFailure or UpdateDownloadStatus.SecurityRejected
                ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.Content = "_Close";
        }
    }

    private void ShowProgress(UpdateDownloadProgress progress)
    {
        StatusText.Text = progress.Message;
        DownloadProgress.IsIndeterminate = !progress.IsDeterminate;
        // The bar value changes only for determinate progress, so an indeterminate report leaves
        // the last value in place.
        if (progress.IsDeterminate) DownloadProgress.Value = progress.Percentage;
        SizeText.Text = progress.TotalBytes is { } total
            ? $"{FormatBytes(progress.BytesReceived)} of {FormatBytes(total)}"
            : $"{FormatBytes(progress.BytesReceived)} downloaded";
    }

    /// <summary>
    /// Divides by 1,048,576, so 5,242,880 bytes shows as "5.0 MB".
    /// </summary>
    private static string FormatBytes(long bytes) => $"{(double)bytes / 1_048_576:0.0} MB";

    private async void Retry_Click(object sender, RoutedEventArgs e) => await StartAsync();
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While a download runs, this only cancels it and keeps the dialog open; the outcome then
        // arrives through StartAsync. Afterwards, as Later or Close, it closes the dialog with
        // false.
        if (_cancellation != null) _cancellation.Cancel();
        else DialogResult = false;
    }
    private void Install_Click(object sender, RoutedEventArgs e)
    {
        if (Package != null) DialogResult = true;
    }
}
