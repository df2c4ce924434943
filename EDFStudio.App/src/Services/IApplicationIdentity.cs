/*
 * Declares single-instance activation. A transport tries to become primary, and the primary
 * listens and answers each forwarded request with a status. Later instances forward their request
 * with a timeout and read back that status.
 */
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace EDFStudio.App.Services;

/// <summary>
/// The enum is backed by a byte and its values start at 1, so zero matches no named status.
/// </summary>
public enum ApplicationActivationProtocolStatus : byte {
    Accepted = 1,
    Unavailable = 2,
    Incompatible = 3,
    Rejected = 4,
    Closing = 5
}

public enum ApplicationActivationStartResult
{
    Primary,
    Forwarded,
    Failed
}

public interface IApplicationActivationTransport : IAsyncDisposable
{
    bool TryBecomePrimary();

    Task ListenAsync(
        Func<ApplicationActivationRequest, CancellationToken, ValueTask<ApplicationActivationProtocolStatus>> receiver,
        CancellationToken cancellationToken);

    Task<ApplicationActivationProtocolStatus> TryForwardAsync(
        ApplicationActivationRequest request,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}
