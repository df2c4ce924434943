/*
 * Reads the header of an EDF file into an EdfHeader. It first reads the fixed 256-byte block and
 * checks the signal count and declared header size, then reads 256 bytes per signal. ReadSignals
 * splits that signal block field by field through ReadSignalFields, which moves a shared offset
 * forward on each call. Every field is ASCII text with its padding trimmed. The signal count,
 * header size, record count and record duration must parse or an InvalidDataException is thrown,
 * while unparsable per-signal numbers become null.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using EDFStudio.Core.Edf;

namespace EDFStudio.Edf;

public sealed class EdfHeaderReader : IEdfHeaderReader
{
    /// <summary>
    /// ASCII is used both by the BinaryReader and for decoding every field.
    /// </summary>
    private static readonly Encoding HeaderEncoding = Encoding.ASCII;

    public EdfHeader Read(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        using var reader = new BinaryReader(stream, HeaderEncoding, leaveOpen: false);

        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, which is why
        // the length is checked.
        var fixedHeader = reader.ReadBytes(256);
        if (fixedHeader.Length < 256)
        {
            throw new InvalidDataException("The file is too small to contain a valid EDF header.");
        }

        // The signal count is parsed first because both the expected header size and the size of
        // the signal block depend on it.
        var signalCount = ParseRequiredInt(ReadField(fixedHeader, 252, 4), "signal count");
        if (signalCount <= 0)
        {
            throw new InvalidDataException("The EDF header does not contain any signals.");
        }

        var headerBytes = ParseRequiredInt(ReadField(fixedHeader, 184, 8), "header byte count");
        // Example: 3 signals need 256 + 3 * 256 = 1024 header bytes, so a declared 1000 is
        // rejected while 1024 or more passes.
        var expectedHeaderBytes = 256 + (signalCount * 256);
        if (headerBytes < expectedHeaderBytes)
        {
            throw new InvalidDataException("The EDF header byte count is smaller than expected for the declared signals.");
        }

        // The reader continues from byte 256, directly after the fixed block.
        var signalHeaderBytes = reader.ReadBytes(signalCount * 256);
        if (signalHeaderBytes.Length < signalCount * 256)
        {
            throw new InvalidDataException("The file ended before all signal headers could be read.");
        }

        return new EdfHeader
        {
            Version = ReadField(fixedHeader, 0, 8),
            PatientId = ReadField(fixedHeader, 8, 80),
            RecordingId = ReadField(fixedHeader, 88, 80),
            StartDate = ReadField(fixedHeader, 168, 8),
            StartTime = ReadField(fixedHeader, 176, 8),
            HeaderBytes = headerBytes,
            RecordCount = ParseRequiredInt(ReadField(fixedHeader, 236, 8), "record count"),
            RecordDurationSeconds = ParseRequiredDouble(ReadField(fixedHeader, 244, 8), "record duration"),
            Signals = ReadSignals(signalHeaderBytes, signalCount)
        };
    }

    /// <summary>
    /// The signal block stores one field for all signals before the next field starts, so fields
    /// are read as columns and then joined by index into one header per signal.
    /// </summary>
    private static IReadOnlyList<EdfSignalHeader> ReadSignals(byte[] bytes, int signalCount)
    {
        var offset = 0;
        // Each call moves offset forward by signalCount * width, so these calls must stay in the
        // on-disk field order. For example, with 2 signals the labels fill bytes 0–31 and the
        // transducer types start at 32.
        var labels = ReadSignalFields(bytes, signalCount, 16, ref offset);
        var transducerTypes = ReadSignalFields(bytes, signalCount, 80, ref offset);
        var dimensions = ReadSignalFields(bytes, signalCount, 8, ref offset);
        var physicalMinimums = ReadSignalFields(bytes, signalCount, 8, ref offset);
        var physicalMaximums = ReadSignalFields(bytes, signalCount, 8, ref offset);
        var digitalMinimums = ReadSignalFields(bytes, signalCount, 8, ref offset);
        var digitalMaximums = ReadSignalFields(bytes, signalCount, 8, ref offset);
        var prefilters = ReadSignalFields(bytes, signalCount, 80, ref offset);
        var samplesPerRecord = ReadSignalFields(bytes, signalCount, 8, ref offset);
        // The final 32-byte field of each signal is read, but its values are not stored in the
        // result.
        ReadSignalFields(bytes, signalCount, 32, ref offset);

        var signals = new List<EdfSignalHeader>(signalCount);
        for (var index = 0; index < signalCount; index++)
        {
            signals.Add(new EdfSignalHeader
            {
                Label = labels[index],
                TransducerType = transducerTypes[index],
                PhysicalDimension = dimensions[index],
                PhysicalMinimum = ParseOptionalDouble(physicalMinimums[index]),
                PhysicalMaximum = ParseOptionalDouble(physicalMaximums[index]),
                DigitalMinimum = ParseOptionalInt(digitalMinimums[index]),
                DigitalMaximum = ParseOptionalInt(digitalMaximums[index]),
                Prefiltering = prefilters[index],
                SamplesPerRecord = ParseOptionalInt(samplesPerRecord[index])
            });
        }

        return signals;
    }

    private static string[] ReadSignalFields(byte[] bytes, int signalCount, int width, ref int offset)
    {
        var values = new string[signalCount];
        for (var index = 0; index < signalCount; index++)
        {
            // For a given signal, the value sits at index * width past the start of the current
            // column.
            values[index] = ReadField(bytes, offset + (index * width), width);
        }

        offset += signalCount * width;
        return values;
    }

    private static string ReadField(byte[] bytes, int offset, int length)
    {
        // Trim strips the space padding of fixed-width fields, so a blank field gives nothing to
        // parse.
        return HeaderEncoding.GetString(bytes, offset, length).Trim();
    }

    private static int ParseRequiredInt(string value, string fieldName)
    {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
        // point, so "1.0" fails here.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new InvalidDataException($"Invalid EDF {fieldName}: '{value}'.");
        }

        return parsed;
    }

    private static double ParseRequiredDouble(string value, string fieldName)
    {
        // The invariant culture makes "0.5" parse the same way whatever the machine's locale
        // settings are.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new InvalidDataException($"Invalid EDF {fieldName}: '{value}'.");
        }

        return parsed;
    }

    private static int? ParseOptionalInt(string value)
    {
        // A blank or malformed per-signal value gives null instead of failing the whole read.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    private static double? ParseOptionalDouble(string value)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }
}
