using System.Net.Http;

namespace EDFStudio.App.Updates;

/// <summary>
/// Fetches update feeds and opens package downloads over <see cref="HttpClient"/>. Only https
/// addresses are accepted, and plain http only on this computer's loopback address (the local
/// stand-in of the update server); any other address, also after a redirect, is a
/// <see cref="UpdateTransportFailure.Security"/> failure.
/// </summary>
public sealed class HttpUpdateTransport : IUpdateFeedTransport, IUpdatePackageTransport
{
    /// <summary>A feed is a short document; anything larger is refused.</summary>
    public const int MaximumFeedBytes = 1024 * 1024;

    private readonly HttpClient _client;

    public HttpUpdateTransport(HttpClient? client = null)
    {
        // The client is never disposed here, so a client passed in stays owned by the caller, with
        // its own timeout.
        _client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
    }

    public static bool IsAllowed(Uri uri) =>
        uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    public async Task<byte[]> GetAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(uri, cancellationToken).ConfigureAwait(false);
        // A declared length fails a large feed before reading. Without a Content-Length the
        // comparison is false and only the loop below limits it.
        if (response.Content.Headers.ContentLength > MaximumFeedBytes)
            throw new UpdateTransportException(UpdateTransportFailure.TooLarge, "The update feed is too large.");
        try
        {
            await using var content = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await content.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Checked before writing, so the buffer never exceeds the limit; exactly 1,048,576
                // bytes still passes.
                if (buffer.Length + read > MaximumFeedBytes)
                    throw new UpdateTransportException(UpdateTransportFailure.TooLarge, "The update feed is too large.");
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new UpdateTransportException(UpdateTransportFailure.Temporary, "The update feed could not be read.", ex);
        }
    }

    public async Task<UpdatePackageResponse> OpenAsync(Uri uri, CancellationToken cancellationToken)
    {
        // No using here: on success the response goes into UpdatePackageResponse with its stream
        // and is disposed only on failure.
        var response = await SendAsync(uri, cancellationToken).ConfigureAwait(false);
        try
        {
            var content = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return new UpdatePackageResponse(content, response.Content.Headers.ContentLength, response);
        }
        catch (Exception ex)
        {
            response.Dispose();
            if (ex is HttpRequestException or IOException)
                throw new UpdateTransportException(UpdateTransportFailure.Temporary, "The update package could not be read.", ex);
            // Any other exception, including cancellation, is rethrown after the response is
            // disposed.
            throw;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(Uri uri, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!IsAllowed(uri))
            throw new UpdateTransportException(UpdateTransportFailure.Security, "The update address is not a secure address.");
        HttpResponseMessage response;
        try
        {
            // Returns after the headers, so the body is streamed and its size limited while it is
            // read.
            response = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateTransportException(UpdateTransportFailure.Temporary, "The update server could not be reached.", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's own timeout, not the caller's cancellation.
            throw new UpdateTransportException(UpdateTransportFailure.Temporary, "The update server did not answer in time.", ex);
        }

        // With redirects followed automatically, RequestUri is the last address. The redirected
        // request has already been sent; only its response is refused.
        if (response.RequestMessage?.RequestUri is { } final && !IsAllowed(final))
        {
            response.Dispose();
            throw new UpdateTransportException(UpdateTransportFailure.Security, "The update address redirected to an address that is not secure.");
        }
        if (!response.IsSuccessStatusCode)
        {
            // Read before disposal for the message, e.g. "answered 404 (NotFound)".
            var status = response.StatusCode;
            response.Dispose();
            throw new UpdateTransportException(UpdateTransportFailure.Temporary, $"The update server answered {(int)status} ({status}).");
        }
        return response;
    }
}
