/*
 * Creates a new SharpEdfReader on each call, passing it the injected header reader and logger.
 */
using EDFStudio.Core.Diagnostics;
using EDFStudio.Core.Edf;
using EDFStudio.Edf;

namespace EDFStudio.App.Services;

public sealed class EdfReaderFactory(IEdfHeaderReader headerReader, ILogger logger) : IEdfReaderFactory
{
    public IEdfReader Create() => new SharpEdfReader(headerReader, logger);
}
