/*
 * Checks single-instance activation over a named pipe. Two transports share one pipe name, and
 * only the first to claim it becomes primary. The second can forward file paths only after the
 * primary is listening; the primary's handler then receives them, and the status it returns goes
 * back to the sender.
 */
using EDFStudio.App.Services;
using Xunit;

namespace EDFStudio.Tests.App.Services;

/// <summary>A second start forwards its file to the running instance instead of opening its own window.</summary>
public sealed class ApplicationActivationTests
{
    [Fact]
    public async Task SecondInstance_ForwardsItsFileToThePrimary()
    {
        // A fresh GUID fragment gives each run its own pipe name, so concurrent runs never meet
        // each other's primary.
        var name = "EDFStudioTests." + Guid.NewGuid().ToString("N")[..12];
        await using var primary = new NamedPipeApplicationActivationTransport(name);
        await using var second = new NamedPipeApplicationActivationTransport(name);
        Assert.True(primary.TryBecomePrimary());
        Assert.False(second.TryBecomePrimary());
        // Nothing is listening yet, so forwarding gives up within the 200 ms timeout and reports
        // Unavailable.
        Assert.Equal(ApplicationActivationProtocolStatus.Unavailable,
            await second.TryForwardAsync(new(["early.edf"]), TimeSpan.FromMilliseconds(200), CancellationToken.None));

        using var stop = new CancellationTokenSource();
        var received = new TaskCompletionSource<ApplicationActivationRequest>();
        var listening = primary.ListenAsync((request, _) =>
        {
            received.TrySetResult(request);
            return ValueTask.FromResult(ApplicationActivationProtocolStatus.Accepted);
        }, stop.Token);

        var status = await second.TryForwardAsync(new(["/data/night.edf"]), TimeSpan.FromSeconds(10), CancellationToken.None);

        Assert.Equal(ApplicationActivationProtocolStatus.Accepted, status);
        Assert.Equal(["/data/night.edf"], (await received.Task).FilePaths);
        // Cancelling ends the listen loop, and awaiting it lets a fault in the loop fail the test.
        stop.Cancel();
        await listening;
    }
}
