using EDFStudio.App.Services;

namespace EDFStudio.App.Shell;

/// <summary>
/// One workbench per user: the first start becomes the primary instance and listens for files
/// forwarded by later starts; a later start hands its files to the primary and ends. When the
/// primary cannot be reached the later start runs on its own.
/// </summary>
public sealed class SingleInstanceStartup : IAsyncDisposable
{
    /// <summary>How long a later start waits for the primary to accept its files.</summary>
    public static readonly TimeSpan ForwardTimeout = TimeSpan.FromSeconds(5);

    private readonly IApplicationActivationTransport _transport;
    private readonly CancellationTokenSource _stop = new();
    private Task? _listening;

    public SingleInstanceStartup(IApplicationActivationTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    /// <summary>
    /// Primary: <paramref name="receiver"/> is called for every forwarded request until disposal.
    /// Forwarded: the primary accepted the files, so this start ends. Failed: this start could not
    /// reach the primary and runs as its own window.
    /// </summary>
    public async Task<ApplicationActivationStartResult> StartAsync(
        IReadOnlyList<string> filePaths,
        Func<ApplicationActivationRequest, CancellationToken, ValueTask<ApplicationActivationProtocolStatus>> receiver)
    {
        ArgumentNullException.ThrowIfNull(filePaths);
        ArgumentNullException.ThrowIfNull(receiver);
        if (_transport.TryBecomePrimary())
        {
            _listening = _transport.ListenAsync(receiver, _stop.Token);
            return ApplicationActivationStartResult.Primary;
        }

        var status = await _transport.TryForwardAsync(new ApplicationActivationRequest(filePaths), ForwardTimeout, CancellationToken.None);
        return status == ApplicationActivationProtocolStatus.Accepted
            ? ApplicationActivationStartResult.Forwarded
            : ApplicationActivationStartResult.Failed;
    }

    /// <summary>
    /// The files named on the command line, made absolute here because the primary instance runs
    /// in another working folder.
    /// </summary>
    public static IReadOnlyList<string> FilesFrom(IEnumerable<string> arguments) =>
        arguments
            .Where(argument => !string.IsNullOrWhiteSpace(argument))
            .Select(Path.GetFullPath)
            .ToArray();

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_listening is not null)
        {
            try
            {
                await _listening.ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
            }
        }

        await _transport.DisposeAsync().ConfigureAwait(false);
        _stop.Dispose();
    }
}
