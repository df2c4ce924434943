/*
 * Reads signal samples and annotations from EDF and BDF recordings. Open must succeed before any
 * read: it reads the header through the injected header reader, builds recording and per-channel
 * metadata, and only then stores the file path. Each sample or annotation read runs on the thread
 * pool, reopens the file and reads the header again to get its size. It then finds a channel's
 * bytes from the record layout: header size, plus record index times the bytes of one whole
 * record, plus the bytes of the channels before it. Failures other than cancellation are logged
 * and rethrown as EdfLoadException with a diagnostic kind and a user-facing message.
 */
using System.Globalization;
using System.Text;
using EDFStudio.Core.Diagnostics;
using EDFStudio.Core.Calibration;
using EDFStudio.Core.Edf;

namespace EDFStudio.Edf;

/// <summary>
/// EDF/EDF+/BDF/BDF+ file reader.
/// </summary>
public sealed class SharpEdfReader : IEdfReader, IProgressReportingEdfReader
{
    /// <summary>
    /// Loops check cancellation through ShouldCheckCancellation, which skips iteration 0, so a
    /// stride of 4096 checks at iterations 4096, 8192 and so on.
    /// </summary>
    private const int SampleCancellationCheckStride = 4096;
    private const int MetadataCancellationCheckStride = 64;
    private const int AnnotationCancellationCheckStride = 128;
    /// <summary>
    /// During an annotation scan, progress is reported after every 16th completed record.
    /// </summary>
    private const int AnnotationProgressReportStride = 16;

    private readonly ILogger _logger;
    private readonly IEdfHeaderReader _headerReader;
    /// <summary>
    /// Receives a ReadCheckpoint at each point where a read checks cancellation. It is null when
    /// the public constructor is used, and then ObserveCheckpoint does nothing.
    /// </summary>
    private readonly Action<ReadCheckpoint>? _checkpointObserver;
    /// <summary>
    /// Assigned only at the end of a successful Open. Every read treats null as "not opened" and
    /// throws InvalidOperationException.
    /// </summary>
    private string? _currentFilePath;
    /// <summary>
    /// Set by Dispose. Open and the public read methods throw ObjectDisposedException once it is
    /// true.
    /// </summary>
    private bool _disposed;

    public RecordingMetadata? Recording { get; private set; }
    public IReadOnlyList<ChannelMetadata>? Channels { get; private set; }

    /// <summary>
    /// Kind names the loop that fired the checkpoint. ChannelIndex is -1 for TAL parsing.
    /// OuterIndex is the data record index for record-level checkpoints and 0 otherwise.
    /// ProcessedCount is the number of samples written, annotations gathered, bytes collected or
    /// TALs seen so far.
    /// </summary>
    internal readonly record struct ReadCheckpoint(
        ReadCheckpointKind Kind,
        int ChannelIndex,
        long OuterIndex,
        int ProcessedCount);

    internal enum ReadCheckpointKind
    {
        DigitalRecord,
        DigitalSampleChunk,
        PhysicalSampleChunk,
        AnnotationChannel,
        AnnotationRecord,
        AnnotationParseChunk
    }

    /// <summary>
    /// Public construction never installs a checkpoint observer.
    /// </summary>
    public SharpEdfReader(IEdfHeaderReader headerReader, ILogger logger) : this(headerReader, logger, checkpointObserver: null)
    {
    }

    internal SharpEdfReader(
        IEdfHeaderReader headerReader,
        ILogger logger,
        Action<ReadCheckpoint>? checkpointObserver)
    {
        _headerReader = headerReader;
        _logger = logger;
        _checkpointObserver = checkpointObserver;
    }

    /// <summary>
    /// All of the work runs synchronously on the caller's thread, and the method returns an already
    /// completed task.
    /// </summary>
    public Task Open(string filePath, CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SharpEdfReader));

        // Cancellation is checked once before any file access and again after the header is read.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            _logger.LogInformation("Opening EDF file: " + filePath);
            // Checks only the path and its extension. The EdfLoadException it throws passes
            // through the EdfLoadException catch below without being wrapped again.
            ValidateSupportedFile(filePath);

            // Read header
            var header = _headerReader.Read(filePath);
            cancellationToken.ThrowIfCancellationRequested();

            // Build recording metadata
            Recording = new RecordingMetadata
            {
                FileType = GetFileType(filePath, header),
                Version = header.Version,
                PatientId = header.PatientId,
                RecordingId = header.RecordingId,
                StartDate = header.StartDate,
                StartTime = header.StartTime,
                RecordCount = header.RecordCount,
                RecordDurationSeconds = header.RecordDurationSeconds,
                FileSizeBytes = new FileInfo(filePath).Length,
                SignalCount = header.Signals.Count
            };

            _logger.LogInformation($"Loaded recording: {Recording.SignalCount} signals, {Recording.TotalDurationSeconds}s duration");

            // Build channel metadata for each signal
            var channels = new List<ChannelMetadata>();
            for (int i = 0; i < header.Signals.Count; i++)
            {
                // In a header with many signals, cancellation is checked every 64 signals: at
                // signal 64, 128 and so on.
                if (ShouldCheckCancellation(i, MetadataCancellationCheckStride))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var signal = header.Signals[i];
                // A missing samples-per-record value becomes 0. That gives a rate of 0 and a total
                // of 0 samples, so later sample reads of this channel return empty arrays.
                int samplesPerRecord = signal.SamplesPerRecord ?? 0;
                // The rate is samples per record divided by record length. For example, 200
                // samples in 0.5-second records gives 400 Hz.
                double sampleRate = samplesPerRecord / Recording.RecordDurationSeconds;
                // The cast to long comes before the multiply. For example, 256 samples times
                // 10,000,000 records is 2,560,000,000, which is beyond the int range.
                long totalSamples = samplesPerRecord * (long)Recording.RecordCount;

                var channel = new ChannelMetadata
                {
                    Index = i,
                    Label = signal.Label,
                    TransducerType = signal.TransducerType,
                    PhysicalDimension = signal.PhysicalDimension,
                    PhysicalMinimum = signal.PhysicalMinimum ?? 0,
                    PhysicalMaximum = signal.PhysicalMaximum ?? 0,
                    DigitalMinimum = signal.DigitalMinimum ?? 0,
                    DigitalMaximum = signal.DigitalMaximum ?? 0,
                    Prefiltering = signal.Prefiltering,
                    SamplesPerRecord = signal.SamplesPerRecord ?? 0,
                    SampleRate = sampleRate,
                    TotalSamples = totalSamples
                };
                channels.Add(channel);
            }

            // The path is assigned last, so the reads, which check it first, only run after the
            // metadata is complete.
            Channels = channels;
            _currentFilePath = filePath;
            _logger.LogInformation($"Extracted metadata for {channels.Count} channels");

            return Task.CompletedTask;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as it is, so the general catch below does not wrap it.
            throw;
        }
        catch (EdfLoadException)
        {
            // Exceptions that are already diagnostic, such as those from ValidateSupportedFile,
            // are rethrown unchanged.
            throw;
        }
        catch (FileNotFoundException ex)
        {
            // This catch must stay ahead of the IOException catch, because FileNotFoundException
            // derives from IOException and would otherwise be reported as FileAccess.
            _logger.LogError("EDF file not found: " + filePath, ex);
            throw CreateDiagnosticException(
                EdfDiagnosticKind.FileNotFound,
                filePath,
                "The file could not be found.",
                "The file could not be found. Please check that the file path is correct and the file has not been moved or deleted.",
                ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError("Access denied opening EDF file: " + filePath, ex);
            throw CreateDiagnosticException(
                EdfDiagnosticKind.FileAccess,
                filePath,
                "Access to the file was denied.",
                "Access to the file was denied. Please check that you have permission to read this file.",
                ex);
        }
        catch (InvalidDataException ex)
        {
            _logger.LogError("Invalid EDF header in file: " + filePath, ex);
            throw CreateDiagnosticException(
                EdfDiagnosticKind.InvalidHeader,
                filePath,
                "Invalid or malformed EDF header: " + ex.Message,
                "The file header is invalid or malformed. Please check that this is a valid EDF or BDF file.",
                ex);
        }
        catch (IOException ex)
        {
            // Any other IOException, such as a missing directory or a locked file, is reported as
            // FileAccess.
            _logger.LogError("File access error opening EDF file: " + filePath, ex);
            throw CreateDiagnosticException(
                EdfDiagnosticKind.FileAccess,
                filePath,
                "Unable to access the file: " + ex.Message,
                "The file could not be read. Please check that it is not locked by another application and try again.",
                ex);
        }
        catch (Exception ex)
        {
            // Anything not matched above is reported with the Unknown kind.
            _logger.LogError("Unexpected error opening EDF file: " + filePath, ex);
            throw CreateDiagnosticException(
                EdfDiagnosticKind.Unknown,
                filePath,
                "Failed to open EDF file: " + ex.Message,
                "An unexpected error occurred while opening the file.",
                ex);
        }
    }

    /// <summary>
    /// Returns calibrated values for the samples of one channel that fall inside the window. The
    /// window is clamped to the channel's sample range, and an empty result is returned without
    /// touching the file.
    /// </summary>
    public async Task<double[]> ReadPhysicalSamples(int channelIndex, SignalWindow window, CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SharpEdfReader));
        if (_currentFilePath is null) throw new InvalidOperationException("Reader not opened. Call Open() first.");
        if (Channels is null || Recording is null) throw new InvalidOperationException("Channels not loaded.");

        ValidateChannelIndex(channelIndex);
        cancellationToken.ThrowIfCancellationRequested();

        var channel = Channels[channelIndex];
        // The window becomes half-open sample indices at this channel's own rate, so channels with
        // different rates get different index ranges for the same time span.
        var (startSample, endSample) = window.GetSampleRange(channel.SampleRate);

        // Clamp to valid range
        startSample = Math.Max(0, startSample);
        // TotalSamples is samples per record times record count, so the range never passes the end
        // of the last record.
        endSample = Math.Min(endSample, channel.TotalSamples);

        // This also covers a window that lies wholly before 0 or past the end.
        if (startSample >= endSample)
            return Array.Empty<double>();

        int sampleCount = (int)(endSample - startSample);

        try
        {
        // The token goes to Task.Run, so an already cancelled token stops the work from starting,
        // and to the helper, which checks it between records and samples.
        return await Task.Run(
            () => ReadPhysicalSamplesSync(channelIndex, startSample, sampleCount, cancellationToken),
            cancellationToken)
            .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation escapes unwrapped. Every other failure becomes a SampleRead diagnostic
            // that carries the file path.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error reading physical samples from channel {channelIndex}: {ex.Message}", ex);
            throw CreateDiagnosticException(
                EdfDiagnosticKind.SampleRead,
                _currentFilePath,
                $"Failed to read physical samples from channel {channelIndex}: {ex.Message}",
                "Signal samples could not be read from this file.",
                ex);
        }
    }

    /// <summary>
    /// Same flow as ReadPhysicalSamples, but it returns the raw stored integers with no calibration
    /// applied.
    /// </summary>
    public async Task<int[]> ReadDigitalSamples(int channelIndex, SignalWindow window, CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SharpEdfReader));
        if (_currentFilePath is null) throw new InvalidOperationException("Reader not opened. Call Open() first.");
        if (Channels is null || Recording is null) throw new InvalidOperationException("Channels not loaded.");

        ValidateChannelIndex(channelIndex);
        cancellationToken.ThrowIfCancellationRequested();

        var channel = Channels[channelIndex];
        var (startSample, endSample) = window.GetSampleRange(channel.SampleRate);

        // Clamp to valid range
        startSample = Math.Max(0, startSample);
        endSample = Math.Min(endSample, channel.TotalSamples);

        if (startSample >= endSample)
            return Array.Empty<int>();

        int sampleCount = (int)(endSample - startSample);

        try
        {
        return await Task.Run(
            () => ReadDigitalSamplesSync(channelIndex, startSample, sampleCount, cancellationToken),
            cancellationToken)
            .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error reading digital samples from channel {channelIndex}: {ex.Message}", ex);
            throw CreateDiagnosticException(
                EdfDiagnosticKind.SampleRead,
                _currentFilePath,
                $"Failed to read digital samples from channel {channelIndex}: {ex.Message}",
                "Signal samples could not be read from this file.",
                ex);
        }
    }

    /// <summary>
    /// Synchronous helper for reading physical samples.
    /// Converts digital to physical using channel calibration.
    /// </summary>
    private double[] ReadPhysicalSamplesSync(
        int channelIndex,
        long startSample,
        int sampleCount,
        CancellationToken cancellationToken)
    {
        // Reads the raw values first, then maps each one through the channel's calibration. The
        // result has the same length as the digital read, which can be shorter than requested if
        // the file ends early.
        cancellationToken.ThrowIfCancellationRequested();
        int[] digitalSamples = ReadDigitalSamplesSync(channelIndex, startSample, sampleCount, cancellationToken);
        var calibration = SignalCalibration.FromChannel(Channels![channelIndex]);
        // An empty digital read returns at once, with no calibration work done.
        if (digitalSamples.Length == 0)
                return Array.Empty<double>();

        double[] physicalSamples = new double[digitalSamples.Length];
        for (int i = 0; i < digitalSamples.Length; i++)
        {
            // Checks at sample 4096, 8192 and so on. OuterIndex is always 0 here, because this
            // loop runs over the combined result and not per record.
            if (ShouldCheckCancellation(i, SampleCancellationCheckStride))
            {
                ObserveCheckpoint(ReadCheckpointKind.PhysicalSampleChunk, channelIndex, 0, i);
                cancellationToken.ThrowIfCancellationRequested();
            }

            physicalSamples[i] = calibration.ToPhysical(digitalSamples[i]);
        }

        // A last check after the loop, so a cancellation raised during the final stretch is still
        // seen.
        cancellationToken.ThrowIfCancellationRequested();
        return physicalSamples;
    }

    /// <summary>
    /// Synchronous helper for reading digital samples.
    /// Reads 16-bit little-endian samples record by record.
    /// </summary>
    private int[] ReadDigitalSamplesSync(
        int channelIndex,
        long startSample,
        int sampleCount,
        CancellationToken cancellationToken)
    {
        // Walks the data records from the one holding startSample. From each record it copies this
        // channel's block until sampleCount values are read, the last record is passed, or the
        // file runs out.
        if (_currentFilePath is null || Recording is null || Channels is null)
            throw new InvalidOperationException("Reader not initialized");

        cancellationToken.ThrowIfCancellationRequested();

        var channel = Channels[channelIndex];
        // The header is read again on each call, only to learn how many bytes come before the
        // first data record.
        int headerBytes = _headerReader.Read(_currentFilePath).HeaderBytes;

        // EDF stores 16-bit (2 bytes) samples, BDF 24-bit (3 bytes) samples.
        int bytesPerSample = GetBytesPerSample(_currentFilePath);

        // Calculate bytes per data record for this channel
        int samplesPerRecord = channel.SamplesPerRecord;
        // One record holds every channel's block back to back. For example, EDF channels of 256,
        // 256 and 60 samples give 572 × 2 = 1144 bytes per record.
        long bytesPerRecord = Channels.Sum(c => (long)c.SamplesPerRecord) * bytesPerSample;
        // A channel without samples, or a record with no bytes, has nothing to read.
        if (samplesPerRecord <= 0 || bytesPerRecord <= 0)
            return Array.Empty<int>();

        // Open file and read
        int resultIndex = 0;
        int[] result;
        using (FileStream fs = File.OpenRead(_currentFilePath))
        {
            // The data section cannot hold more samples than its length allows.
            long maxSamplesInFile = Math.Max(0L, fs.Length - headerBytes) / bytesPerSample;
            // Negative counts become 0. The count is also capped by the data bytes in the file;
            // for example, a 10,256-byte EDF file with a 256-byte header caps it at 5000. This cap
            // counts every channel's samples, so it is only an upper bound for one channel.
            sampleCount = (int)Math.Min(Math.Max(sampleCount, 0), maxSamplesInFile);
            result = new int[sampleCount];

            // Example: start sample 1000 with 256 samples per record begins at record 3, sample
            // 232 within that record's block.
            long currentDataRecord = startSample / samplesPerRecord;
            int sampleInRecord = (int)(startSample % samplesPerRecord);

            // The record count from the header bounds the scan even if the file is longer.
            while (resultIndex < sampleCount && currentDataRecord < Recording.RecordCount)
            {
                // This checkpoint fires for every record visited, not by stride. Its processed
                // count is the number of samples stored so far.
                ObserveCheckpoint(ReadCheckpointKind.DigitalRecord, channelIndex, currentDataRecord, resultIndex);
                cancellationToken.ThrowIfCancellationRequested();

                // Calculate file offset for this data record
                long recordOffset = headerBytes + (currentDataRecord * bytesPerRecord);

                // Calculate offset to this channel's data within the record
                int channelOffset = Channels.Take(channelIndex).Sum(c => c.SamplesPerRecord * bytesPerSample);

                // Offset within this channel's data for start sample
                int offsetInChannel = sampleInRecord * bytesPerSample;

                // Total offset from file start
                long sampleOffset = recordOffset + channelOffset + offsetInChannel;

                // How many samples can we read from this record?
                int samplesAvailableInRecord = samplesPerRecord - sampleInRecord;
                // At most the rest of this channel's block in the record. For example, starting at
                // sample 232 of 256 gives 24 samples, and later records start at 0.
                int samplesToReadFromRecord = Math.Min(samplesAvailableInRecord, sampleCount - resultIndex);

                // Read samples from this data record
                fs.Seek(sampleOffset, SeekOrigin.Begin);

                int samplesRead = 0;
                // Reused for every sample; it holds 2 bytes for EDF and 3 for BDF.
                byte[] sampleBytes = new byte[bytesPerSample];

                for (int i = 0; i < samplesToReadFromRecord; i++)
                {
                    // The index restarts at 0 for each record, so this check only fires inside
                    // blocks longer than 4096 samples.
                    if (ShouldCheckCancellation(i, SampleCancellationCheckStride))
                    {
                        ObserveCheckpoint(
                            ReadCheckpointKind.DigitalSampleChunk,
                            channelIndex,
                            currentDataRecord,
                            resultIndex + i);
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    int read = 0;
                    // FileStream.Read may return fewer bytes than asked, so the loop keeps
                    // reading. A return of 0 means end of file.
                    while (read < bytesPerSample)
                    {
                        int chunkRead = fs.Read(sampleBytes, read, bytesPerSample - read);
                        if (chunkRead == 0)
                        {
                            break;
                        }

                        read += chunkRead;
                    }

                    // A partial sample at end of file is dropped, and nothing more is read from
                    // this record.
                    if (read != bytesPerSample)
                    {
                        break;
                    }

                    // Low byte first. The short cast sign-extends, so bytes 0x10, 0xFF give -240
                    // and not 65296; a 3-byte BDF sample is sign-extended by the arithmetic shift.
                    int digitalValue = bytesPerSample == 3
                        ? ((sampleBytes[2] << 24) | (sampleBytes[1] << 16) | (sampleBytes[0] << 8)) >> 8
                        : (short)((sampleBytes[1] << 8) | sampleBytes[0]);
                    // Values land after those from earlier records, because resultIndex only moves
                    // forward by the samples actually stored.
                    result[resultIndex + i] = digitalValue;
                    samplesRead++;
                }

                // Only whole samples count. A record cut short leaves resultIndex below the
                // requested count.
                resultIndex += samplesRead;

                if (samplesRead < samplesToReadFromRecord)
                {
                    // Stop scanning remaining records to avoid repeated wasteful passes after truncated/corrupt data.
                    break;
                }

                // Move to next data record
                currentDataRecord++;
                // Every record after the first starts at the beginning of the channel's block.
                sampleInRecord = 0;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Return only what we actually read
        if (resultIndex != result.Length)
        {
            // When the file ran out or the record count was reached first, a copy with only the
            // filled entries is returned.
            return result[..resultIndex];
        }

        return result;
    }

    /// <summary>
    /// Valid indices run from 0 to one less than the channel count.
    /// </summary>
    private void ValidateChannelIndex(int channelIndex)
    {
        if (Channels is null)
            throw new InvalidOperationException("Channels not loaded.");
        if (channelIndex < 0 || channelIndex >= Channels.Count)
            throw new ArgumentOutOfRangeException(nameof(channelIndex), $"Channel index {channelIndex} out of range [0, {Channels.Count})");
    }

    /// <summary>
    /// Same as the progress overload, but with no progress reports.
    /// </summary>
    public Task<IReadOnlyList<Annotation>> ReadAnnotations(CancellationToken cancellationToken = default) =>
        ReadAnnotationsCoreAsync(progress: null, cancellationToken);

    /// <summary>
    /// This method is not async, so a null progress throws ArgumentNullException to the caller at
    /// once rather than through the returned task.
    /// </summary>
    public Task<IReadOnlyList<Annotation>> ReadAnnotations(
        IProgress<EdfOperationProgress> progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(progress);
        return ReadAnnotationsCoreAsync(progress, cancellationToken);
    }

    /// <summary>
    /// Checks that the reader is usable, then runs the blocking scan on the thread pool. Failures
    /// other than cancellation are wrapped as AnnotationParse diagnostics.
    /// </summary>
    private async Task<IReadOnlyList<Annotation>> ReadAnnotationsCoreAsync(
        IProgress<EdfOperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SharpEdfReader));
        if (_currentFilePath is null || Recording is null || Channels is null)
            throw new InvalidOperationException("Reader not opened. Call Open() first.");

        cancellationToken.ThrowIfCancellationRequested();

        try
        {
        return await Task.Run(
            () => ReadAnnotationsSync(progress, cancellationToken),
            cancellationToken)
            .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError("Error reading annotations: " + ex.Message, ex);
            throw CreateDiagnosticException(
                EdfDiagnosticKind.AnnotationParse,
                _currentFilePath,
                "Failed to read EDF+ annotations: " + ex.Message,
                "Annotations could not be read from this file.",
                ex);
        }
    }

    /// <summary>
    /// Synchronous annotation-channel reader. Scans the EDF file for annotation channels
    /// and parses the raw annotation bytes from each data record.
    /// </summary>
    private IReadOnlyList<Annotation> ReadAnnotationsSync(
        IProgress<EdfOperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Reads every annotation channel in index order and merges their annotations. It sorts
        // them by onset and shifts them by the first annotation channel's first onset, with
        // progress counted in channel-records.
        if (_currentFilePath is null || Recording is null || Channels is null)
            throw new InvalidOperationException("Reader not initialized");

        cancellationToken.ThrowIfCancellationRequested();

        var allAnnotations = new List<Annotation>();

        // Find all annotation channels
        var annotationChannelIndices = new List<int>();
        // Channels are picked by their IsAnnotation flag from the channel metadata.
        for (int i = 0; i < Channels.Count; i++)
        {
            var channel = Channels[i];
            if (IsAnnotationChannel(channel))
            {
                annotationChannelIndices.Add(i);
            }
        }

        // The total is records times annotation channels; for example, 3600 records × 2 channels
        // is 7200. The checked multiply throws OverflowException instead of wrapping. With no
        // records or no annotation channels the total is 0, and progress is indeterminate.
        long totalRecords = Recording.RecordCount > 0 && annotationChannelIndices.Count > 0
            ? checked((long)Recording.RecordCount * annotationChannelIndices.Count)
            : 0;
        if (totalRecords > 0)
        {
            progress?.Report(EdfOperationProgress.Determinate(EdfOperationKind.AnnotationScan, 0, totalRecords));
        }
        else
        {
            progress?.Report(EdfOperationProgress.Indeterminate(EdfOperationKind.AnnotationScan));
        }

        // The callback below captures this counter, so it keeps counting across all channels.
        long completedRecords = 0;
        double recordingStartOffset = 0;
        foreach (int channelIndex in annotationChannelIndices)
        {
            ObserveCheckpoint(ReadCheckpointKind.AnnotationChannel, channelIndex, 0, allAnnotations.Count);
            cancellationToken.ThrowIfCancellationRequested();
            List<Annotation> channelAnnotations = ReadAnnotationsFromChannel(
                channelIndex,
                cancellationToken,
                () =>
                {
                    // Reports at 16, 32 and so on. It never reports the final count, because
                    // completion is sent only after sorting; with 7200 total, the last report here
                    // is 7184.
                    completedRecords++;
                    if (completedRecords < totalRecords && completedRecords % AnnotationProgressReportStride == 0)
                    {
                        progress?.Report(EdfOperationProgress.Determinate(
                            EdfOperationKind.AnnotationScan,
                            completedRecords,
                            totalRecords));
                    }
                },
                out double firstTalOnset);
            // Only the first annotation signal holds the time-keeping TALs.
            if (channelIndex == annotationChannelIndices[0])
                recordingStartOffset = firstTalOnset;
            // Each channel's annotations are appended in parse order. The index in this combined
            // list is the tie-breaker when sorting equal times.
            allAnnotations.AddRange(channelAnnotations);
        }

        // Sort by time, keeping source order for equal times. Onsets count from the header's start
        // second; the first data record starts the recording's sub-second start later, which the
        // first time-keeping TAL holds, so onsets are taken back by it to line up with the samples.
        var sortedAnnotations = allAnnotations
            .Select((annotation, sourceOrder) => (annotation, sourceOrder))
            .OrderBy(item => item.annotation.TimeSeconds)
            .ThenBy(item => item.sourceOrder)
            .Select(item => recordingStartOffset == 0 ? item.annotation : new Annotation
            {
                TimeSeconds = item.annotation.TimeSeconds - recordingStartOffset,
                DurationSeconds = item.annotation.DurationSeconds,
                Text = item.annotation.Text
            })
            .ToList();

        // A 100% report is sent only in determinate mode. In indeterminate mode the scan ends with
        // no further report.
        if (totalRecords > 0)
        {
            progress?.Report(EdfOperationProgress.Determinate(
                EdfOperationKind.AnnotationScan,
                totalRecords,
                totalRecords));
        }

        return sortedAnnotations;
    }

    private bool IsAnnotationChannel(ChannelMetadata channel)
    {
        return channel.IsAnnotation;
    }

    /// <param name="firstTalOnset">The onset of the channel's first TAL, which in the first
    /// annotation signal is the time-keeping TAL of the first data record; 0 without one.</param>
    private List<Annotation> ReadAnnotationsFromChannel(
        int channelIndex,
        CancellationToken cancellationToken,
        Action recordCompleted,
        out double firstTalOnset)
    {
        // Copies this channel's block from every data record into one byte stream, then splits it
        // into TALs. Returns an empty list if the reader is not initialized or the channel has no
        // bytes.
        var annotations = new List<Annotation>();
        firstTalOnset = 0;

        if (_currentFilePath is null || Recording is null || Channels is null)
            return annotations;

        cancellationToken.ThrowIfCancellationRequested();
        var channel = Channels[channelIndex];
        // The header is read again only to get the offset of the first data record.
        int headerBytes = _headerReader.Read(_currentFilePath).HeaderBytes;

        try
        {
            using (FileStream fs = File.OpenRead(_currentFilePath))
            {
                int bytesPerSample = GetBytesPerSample(_currentFilePath);
                // This is the same record layout as the digital reader.
                long bytesPerRecord = Channels.Sum(c => (long)c.SamplesPerRecord) * bytesPerSample;
                if (bytesPerRecord <= 0 || channel.SamplesPerRecord <= 0)
                    return annotations;

                // Bytes of this channel in one record; for example, 60 EDF samples take 120 bytes.
                long channelBytesPerRecord = (long)channel.SamplesPerRecord * bytesPerSample;

                // Blocks are joined in record order. The NUL padding at the end of each block then
                // ends the last TAL of that record during parsing.
                var allAnnotationBytes = new List<byte>();

                // Read annotation bytes from all data records
                for (int recordIndex = 0; recordIndex < Recording.RecordCount; recordIndex++)
                {
                    // Fires for every record. Its processed count is the number of bytes gathered
                    // so far.
                    ObserveCheckpoint(ReadCheckpointKind.AnnotationRecord, channelIndex, recordIndex, allAnnotationBytes.Count);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Calculate offset to this data record
                    long recordOffset = headerBytes + ((long)recordIndex * bytesPerRecord);

                    // Calculate offset to this channel's data within the record
                    int channelOffset = Channels.Take(channelIndex).Sum(c => c.SamplesPerRecord * bytesPerSample);

                    // Total offset from file start
                    long totalOffset = recordOffset + channelOffset;

                    // Read the annotation samples
                    fs.Seek(totalOffset, SeekOrigin.Begin);

                    // Near the end of the file the block may be cut short, and past the end zero
                    // bytes remain, giving an empty buffer.
                    long remainingBytes = Math.Max(0L, fs.Length - totalOffset);
                    // The cap at Array.MaxLength keeps the int cast and the allocation in range.
                    long recordLength = Math.Min(Math.Min(channelBytesPerRecord, remainingBytes), Array.MaxLength);
                    byte[] recordBytes = new byte[(int)recordLength];
                    // A single Read is made, and only the bytes it returns are kept.
                    int bytesRead = fs.Read(recordBytes, 0, recordBytes.Length);
                    allAnnotationBytes.AddRange(recordBytes.Take(bytesRead));
                    // A record counts as done for progress even when its block came back short or
                    // empty.
                    recordCompleted();
                }

                // Parse TALs from the complete byte stream
                byte[] annotationBytes = allAnnotationBytes.ToArray();
                // The first onset is the text before the first byte 20; for example, "+0.25"
                // followed by 20 gives 0.25. If no 20 is found, or the stream starts with 20, the
                // value stays 0.
                int firstOnsetEnd = Array.IndexOf(annotationBytes, (byte)20);
                if (firstOnsetEnd > 0 &&
                    TryParseTalNumber(annotationBytes.AsSpan(0, firstOnsetEnd), out double onset) &&
                    double.IsFinite(onset))
                    firstTalOnset = onset;
                // Parsing covers the whole stream, including the time-keeping TAL whose onset was
                // just taken.
                annotations = ParseAnnotationBytes(annotationBytes, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Logged here with the channel index, then rethrown for ReadAnnotationsCoreAsync to
            // wrap.
            _logger.LogWarning($"Error reading annotations from channel {channelIndex}: {ex.Message}");
            throw;
        }

        return annotations;
    }


    /// <summary>
    /// Parse raw annotation bytes from annotation channel.
    /// Each TAL is terminated by a NUL byte; within a TAL, byte 20 separates the annotations.
    /// </summary>
    private List<Annotation> ParseAnnotationBytes(byte[] annotationBytes, CancellationToken cancellationToken)
    {
        var annotations = new List<Annotation>();
        if (annotationBytes.Length == 0) return annotations;

        int talStart = 0;
        int talsSeen = 0;
        // The loop runs one step past the end, and that step acts as a terminator, so a final TAL
        // with no trailing NUL is still parsed.
        for (int i = 0; i <= annotationBytes.Length; i++)
        {
            if (i >= annotationBytes.Length || annotationBytes[i] == 0)
            {
                // talsSeen also counts the empty segments between padding NULs, so checks come
                // every 128 segments and not every 128 real TALs.
                if (ShouldCheckCancellation(talsSeen, AnnotationCancellationCheckStride))
                {
                    ObserveCheckpoint(ReadCheckpointKind.AnnotationParseChunk, channelIndex: -1, outerIndex: 0, talsSeen);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Consecutive NULs give empty segments, which are skipped.
                if (i > talStart)
                    ParseTimeStampedAnnotationList(annotationBytes.AsSpan(talStart, i - talStart), annotations);
                talStart = i + 1;
                talsSeen++;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        return annotations;
    }

    private void ObserveCheckpoint(
        ReadCheckpointKind kind,
        int channelIndex,
        long outerIndex,
        int processedCount)
    {
        // The checkpoint is built only to pass to the observer, and nothing else keeps it.
        _checkpointObserver?.Invoke(new ReadCheckpoint(kind, channelIndex, outerIndex, processedCount));
    }

    private static bool ShouldCheckCancellation(int iteration, int stride)
    {
        // Iteration 0 never triggers a check. With a stride of 64, checks happen at 64, 128 and so
        // on.
        return iteration > 0 && iteration % stride == 0;
    }

    /// <summary>
    /// A TAL is an onset, an optional byte 21 and duration, then texts that each end with byte 20.
    /// For example, "+12.5" 21 "3" 20 "Spindle" 20 adds one annotation at 12.5 s lasting 3 s. A TAL
    /// whose texts are all empty adds nothing.
    /// </summary>
    private static void ParseTimeStampedAnnotationList(ReadOnlySpan<byte> tal, List<Annotation> destination)
    {
        int annotationStart = tal.IndexOf((byte)20);
        // Without a byte 20 after a timing part, the TAL is ignored.
        if (annotationStart <= 0)
        {
            return;
        }

        ReadOnlySpan<byte> timing = tal[..annotationStart];
        // Without byte 21 the whole timing part is the onset, and the duration stays 0.
        int delimiter = timing.IndexOf((byte)21);
        if (!TryParseTalNumber(
            delimiter >= 0 ? timing[..delimiter] : timing,
            out double timeSeconds) ||
            double.IsNaN(timeSeconds) ||
            double.IsInfinity(timeSeconds))
        {
            return;
        }

        // A duration that is unparsable, not finite or negative drops the whole TAL, not just its
        // duration.
        double durationSeconds = 0;
        if (delimiter >= 0 && (
            !TryParseTalNumber(timing[(delimiter + 1)..], out durationSeconds) ||
            double.IsNaN(durationSeconds) ||
            double.IsInfinity(durationSeconds) ||
            durationSeconds < 0))
        {
            return;
        }

        int start = annotationStart + 1;
        // Reaching the end of the span closes the last text even when no final byte 20 is present.
        for (int i = start; i <= tal.Length; i++)
        {
            if (i < tal.Length && tal[i] != 20)
            {
                continue;
            }

            if (i > start)
            {
                // Text is decoded as UTF-8 and trimmed. Texts that are empty or only whitespace
                // are skipped, while every other text in the same TAL shares its onset and
                // duration.
                string text = Encoding.UTF8.GetString(tal.Slice(start, i - start)).Trim();
                if (text.Length > 0)
                {
                    destination.Add(new Annotation
                    {
                        TimeSeconds = timeSeconds,
                        DurationSeconds = durationSeconds,
                        Text = text
                    });
                }
            }

            start = i + 1;
        }
    }

    private static bool TryParseTalNumber(ReadOnlySpan<byte> bytes, out double value)
    {
        // Invariant culture with NumberStyles.Float accepts a leading sign, a decimal point and an
        // exponent, so "+12.5" gives 12.5 whatever the current locale is.
        return double.TryParse(
            Encoding.ASCII.GetString(bytes),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Checks only that the path is not blank and that its extension is .edf or .bdf, in any letter
    /// case. The contents are left for the header reader.
    /// </summary>
    private static void ValidateSupportedFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw CreateDiagnosticException(
                EdfDiagnosticKind.FileNotFound,
                filePath,
                "File path is empty.",
                "No file was selected.");
        }

        string extension = Path.GetExtension(filePath);
        if (!extension.Equals(".edf", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".bdf", StringComparison.OrdinalIgnoreCase))
        {
            throw CreateDiagnosticException(
                EdfDiagnosticKind.UnsupportedFormat,
                filePath,
                $"Unsupported file extension '{extension}'.",
                "This file type is not supported. Please select an EDF, EDF+, BDF, or BDF+ file.");
        }
    }

    /// <summary>
    /// The file type comes from the extension alone: 3 bytes per sample for .bdf, 2 otherwise.
    /// </summary>
    private static int GetBytesPerSample(string filePath) =>
        Path.GetExtension(filePath).Equals(".bdf", StringComparison.OrdinalIgnoreCase) ? 3 : 2;

    /// <summary>
    /// EDF or BDF by the sample width; a file with an annotation signal is EDF+ or BDF+.
    /// </summary>
    private static string GetFileType(string filePath, EdfHeader header)
    {
        // Example: a .bdf file with a signal labelled "BDF Annotations" gives "BDF+". A label
        // match ignores case.
        string family = GetBytesPerSample(filePath) == 3 ? "BDF" : "EDF";
        bool hasAnnotationSignal = header.Signals.Any(
            signal => signal.Label.Contains("Annotations", StringComparison.OrdinalIgnoreCase));
        return hasAnnotationSignal ? family + "+" : family;
    }

    private static EdfLoadException CreateDiagnosticException(
        EdfDiagnosticKind kind,
        string filePath,
        string message,
        string userFacingMessage,
        Exception? innerException = null)
    {
        // The message is the technical text used in logs, and userFacingMessage is the text meant
        // for display. The exception is returned for the caller to throw.
        var exception = innerException is null
            ? new EdfLoadException(message, kind)
            : new EdfLoadException(message, innerException, kind);

        exception.FilePath = filePath;
        exception.UserFacingMessage = userFacingMessage;
        return exception;
    }

    public void Seek(int channelIndex, long sampleIndex) { }
    public long Tell(int channelIndex) => 0;
    public void Rewind(int channelIndex) { }

    /// <summary>
    /// Calling it more than once does nothing. It holds no open stream to close, because each read
    /// opens and disposes its own FileStream.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _logger.LogInformation("SharpEdfReader disposed");
    }
}
