using System.Windows;
using EDFStudio.App.Services;

namespace EDFStudio.App.Shell;

/// <summary>
/// Program start: one workbench per user. A later start hands the files on its command line to the
/// running workbench and ends; the first start opens the main window, then the files named on its
/// command line and any file a later start forwards.
/// </summary>
public partial class App : Application
{
    private readonly TaskCompletionSource<MainWindow> _window = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private SingleInstanceStartup? _instance;
    private bool _exiting;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var files = SingleInstanceStartup.FilesFrom(e.Args);
        _instance = new SingleInstanceStartup(new NamedPipeApplicationActivationTransport());
        if (await _instance.StartAsync(files, ReceiveForwardedAsync) == ApplicationActivationStartResult.Forwarded)
        {
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        _window.TrySetResult(window);
        await window.StartAsync(files);
    }

    /// <summary>
    /// Called off the UI thread for each request a later start forwards; the files open in the
    /// main window once it exists.
    /// </summary>
    private async ValueTask<ApplicationActivationProtocolStatus> ReceiveForwardedAsync(
        ApplicationActivationRequest request,
        CancellationToken cancellationToken)
    {
        var window = await _window.Task.WaitAsync(cancellationToken);
        if (_exiting)
            return ApplicationActivationProtocolStatus.Closing;
        await window.Dispatcher.InvokeAsync(() => window.OpenForwardedFiles(request.FilePaths));
        return ApplicationActivationProtocolStatus.Accepted;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _exiting = true;
        // Stops listening and releases the single-instance name; the listener never needs this
        // thread, so waiting here cannot block it.
        _instance?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        base.OnExit(e);
    }
}
