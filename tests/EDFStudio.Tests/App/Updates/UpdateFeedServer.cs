/*
 * Two helpers for the update tests. LoopbackServer answers each request with the bytes stored in
 * Files under the request path, or with 404. TestSigningKey makes an Ed25519 pair, signs bytes,
 * and publishes a JSON feed with its base64 signature beside it. Tests fill Files and point the
 * update code at Address(name).
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace EDFStudio.Tests.App.Updates;

/// <summary>A minimal HTTP server on 127.0.0.1 with an ephemeral port, serving fixed files.</summary>
internal sealed class LoopbackServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port; Address reads back the one actually bound.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public LoopbackServer()
    {
        _listener.Start();
        // The accept loop runs in the background. Dispose stops the listener, which makes the
        // pending accept throw and the loop return.
        _ = Task.Run(AcceptAsync);
    }

    public Dictionary<string, byte[]> Files { get; } = new(StringComparer.Ordinal);

    public Uri Address(string name) => new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/{name}");

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            // Each connection gets its own task, so a slow client does not hold up the next
            // accept.
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                    var requestLine = await reader.ReadLineAsync() ?? string.Empty;
                    // Skips header lines until the blank line that ends them, or until the end of
                    // the stream.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    // The path is the request line's second token without its leading slash: "GET
                    // /stable.json HTTP/1.1" gives "stable.json".
                    var name = requestLine.Split(' ') is { Length: > 1 } parts ? parts[1].TrimStart('/') : string.Empty;
                    var found = Files.TryGetValue(name, out var body);
                    // An unknown name sends a 404 with an empty body.
                    body ??= [];
                    // Content-Length plus Connection: close tell the client exactly where the body
                    // ends; the using block then closes the socket.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(body);
                }
            });
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>An Ed25519 key pair made with BouncyCastle, signing as the update server does.</summary>
internal sealed class TestSigningKey
{
    private readonly Ed25519PrivateKeyParameters _private;

    public TestSigningKey()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        _private = (Ed25519PrivateKeyParameters)pair.Private;
        // The raw public key, base64 encoded, is what the tests give the verifiers under their key
        // id.
        PublicKey = Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
    }

    public string PublicKey { get; }

    /// <summary>
    /// Uses a new signer on each call and returns the base64 signature over the whole array.
    /// </summary>
    public string Sign(byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _private);
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>Puts a signed feed at <c>name</c> and its detached signature at <c>name.signature</c>.</summary>
    public void Publish(LoopbackServer server, string name, object feed, TestSigningKey? signedBy = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(feed);
        server.Files[name] = bytes;
        // signedBy can name a different key, which publishes a feed whose signature the trusted
        // key will not verify.
        server.Files[name + ".signature"] = Encoding.UTF8.GetBytes((signedBy ?? this).Sign(bytes));
    }
}
