namespace EDFStudio.App.Export;

/// <summary>Where an export goes and whether it may replace an existing file.</summary>
public sealed record ExportDestinationRequest(string Path, ExportOverwritePolicy OverwritePolicy = ExportOverwritePolicy.FailIfExists);

/// <summary>Thrown when the target exists and the policy is <see cref="ExportOverwritePolicy.FailIfExists"/>.</summary>
public sealed class ExportDestinationExistsException(string fileName)
    : IOException($"{fileName} already exists.");

/// <summary>
/// Writes to a temporary file beside the target and moves it onto the target only when the
/// session is published, so the target holds either its old content or the whole export. A
/// session disposed without publishing deletes its temporary file and leaves the target as it was.
/// </summary>
public sealed class AtomicFileExportDestination : IExportDestination
{
    private readonly string _path;
    private readonly ExportOverwritePolicy _policy;

    public AtomicFileExportDestination(ExportDestinationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Path);
        _path = Path.GetFullPath(request.Path);
        _policy = request.OverwritePolicy;
    }

    /// <inheritdoc />
    public string SafeFileName => Path.GetFileName(_path);

    /// <inheritdoc />
    public Task<IExportOutputSession> OpenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfRefused();
        var directory = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, $".{SafeFileName}.{Guid.NewGuid():N}.tmp");
        var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
        return Task.FromResult<IExportOutputSession>(new Session(this, new SessionStream(stream), temporary));
    }

    private void ThrowIfRefused()
    {
        if (_policy == ExportOverwritePolicy.FailIfExists && File.Exists(_path))
            throw new ExportDestinationExistsException(SafeFileName);
    }

    private sealed class Session(AtomicFileExportDestination destination, SessionStream stream, string temporary) : IExportOutputSession
    {
        private bool _published;

        public Stream Stream => stream;

        public async Task PublishAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The file is closed before it is moved; writers still holding the stream may flush it
            // afterwards, which then changes nothing.
            await stream.CloseFileAsync(cancellationToken).ConfigureAwait(false);
            // Checked again at publish time: the target may have appeared while the export ran.
            destination.ThrowIfRefused();
            File.Move(temporary, destination._path, overwrite: destination._policy == ExportOverwritePolicy.Overwrite);
            _published = true;
        }

        public async ValueTask DisposeAsync()
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            if (!_published && File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>The temporary file as a write-only stream that can be closed ahead of its writers.</summary>
    private sealed class SessionStream(FileStream file) : Stream
    {
        private bool _closed;

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => !_closed;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public async Task CloseFileAsync(CancellationToken cancellationToken)
        {
            if (_closed) return;
            await file.FlushAsync(cancellationToken).ConfigureAwait(false);
            file.Flush(flushToDisk: true);
            await file.DisposeAsync().ConfigureAwait(false);
            _closed = true;
        }

        public override void Write(byte[] buffer, int offset, int count) => Open().Write(buffer, offset, count);

        public override void Write(ReadOnlySpan<byte> buffer) => Open().Write(buffer);

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            Open().WriteAsync(buffer, offset, count, cancellationToken);

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
            Open().WriteAsync(buffer, cancellationToken);

        public override void Flush()
        {
            if (!_closed) file.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken) =>
            _closed ? Task.CompletedTask : file.FlushAsync(cancellationToken);

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) file.Dispose();
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            await file.DisposeAsync().ConfigureAwait(false);
            await base.DisposeAsync().ConfigureAwait(false);
        }

        private FileStream Open() => _closed ? throw new ObjectDisposedException(nameof(Stream), "The export was already published.") : file;
    }
}
