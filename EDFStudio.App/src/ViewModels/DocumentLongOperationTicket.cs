/*
 * Carries a long document operation's generation number, cancellation source and progress
 * reporter, and releases the source on disposal. The companion helper turns any exception into a
 * fixed annotation-load failure message, keeping the EDF diagnostic kind when available.
 */
using System;
using System.Threading;
using EDFStudio.Core.Edf;
namespace EDFStudio.App.ViewModels;
public sealed class DocumentLongOperationTicket : IDisposable{private CancellationTokenSource? _cancellation; internal DocumentLongOperationTicket(long generation, CancellationTokenSource cancellation, IProgress<EdfOperationProgress> progress)
{Generation=generation;_cancellation=cancellation;Progress=progress;} public long Generation{get;}
/// <summary>
/// Once disposed, this yields CancellationToken.None instead of touching a released source.
/// </summary>
public CancellationToken Token=>_cancellation?.Token??CancellationToken.None;
/// <summary>
/// Swapping the field to null atomically means repeated or concurrent Dispose calls dispose the
/// source only once.
/// </summary>
public IProgress<EdfOperationProgress> Progress{get;} public void Dispose()=>Interlocked.Exchange(ref _cancellation,null)?.Dispose();}

// A typed recorded diagnostic is preserved; other exceptions use the neutral fallback.
public static class AnnotationOperationFailure{public static DocumentLongOperationFailure From(Exception error){ArgumentNullException.ThrowIfNull(error);string kind=error is EdfLoadException edf?edf.DiagnosticKind.ToString():EdfDiagnosticKind.Unknown.ToString();return new DocumentLongOperationFailure("Annotations could not be loaded.","Check that the recording is still available, then retry. The waveform and recording remain usable.",$"Diagnostic: {kind}; error type: {error.GetType().Name}.");}}
