/*
 * Round-trip tests for the SharpEDFlib wrapper: each test writes a file with EDFWriter into a
 * per-instance temporary folder, then opens it with EDFReader or inspects its raw header bytes.
 * They cover EDF+/BDF+ header fields, physical and digital samples, annotations and their
 * encodings, per-signal seek positions, annotation-signal placement, plain EDF/BDF layout and
 * inverted physical ranges. xUnit creates a new instance for each test, so every test gets its own
 * folder, and Dispose deletes it recursively.
 */
using System.Text;
using SharpEDFlib;
using Xunit;

namespace EDFStudio.Tests.SharpEDFlib;

/// <summary>
/// Writes files through EDFWriter and reads them back through EDFReader, over the native EDFlib
/// (libEDFlib.so beside the test output).
/// </summary>
public sealed class EDFReadWriteTests : IDisposable
{
    /// <summary>
    /// Each test instance creates its own folder, so file names only need to be unique within a
    /// single test.
    /// </summary>
    private readonly string folder_ = Directory.CreateTempSubdirectory("SharpEDFlibTests").FullName;

    public void Dispose() => Directory.Delete(folder_, true);

    [Fact]
    public void EdfPlus_WriteThenRead_RoundTripsHeaderSamplesAndAnnotations()
    {
        var path = Path.Combine(folder_, "roundtrip.edf");
        using (var writer = new EDFWriter(path, EDFileType.EDFPlus, 2))
        {
            writer.SetPatientName("Jane Doe");
            writer.SetPatientCode("P-0042");
            writer.SetSex(Sex.Female);
            writer.SetBirthDate(1980, 5, 17);
            writer.SetAdminCode("ADM-7");
            writer.SetTechnician("A. Tech");
            writer.SetEquipment("Amp 3");
            writer.SetStartDateTime(2024, 3, 1, 9, 30, 15);
            // Signal 0 runs at 10 samples per second and signal 1 at 20; both map digital
            // -32768..32767 onto physical -500..500.
            for (var s = 0; s < 2; s++)
            {
                writer.SetSampleFrequency(s, 10 * (s + 1));
                writer.SetPhysicalMaximum(s, 500);
                writer.SetPhysicalMinimum(s, -500);
                writer.SetDigitalMaximum(s, 32767);
                writer.SetDigitalMinimum(s, -32768);
                writer.SetLabel(s, s == 0 ? "EEG Fp1" : "ECG");
                writer.SetPhysicalDimension(s, "uV");
            }
            // Each second writes one data record, with signal 0's 10 samples before signal 1's 20,
            // in signal order. Three iterations give 3 records of 30 and 60 samples.
            for (var second = 0; second < 3; second++)
            {
                // Sample n of signal 0 is n × 1.5, so the whole 30-sample stream reads back as a
                // continuous ramp across the record boundaries.
                writer.WritePhysicalSamples(Enumerable.Range(0, 10).Select(i => (second * 10 + i) * 1.5).ToArray());
                writer.WritePhysicalSamples(Enumerable.Range(0, 20).Select(i => -100.0 - i).ToArray());
            }
            // Onsets and durations are in microseconds, so this one starts at 1.5 s and lasts 0.25
            // s.
            writer.WriteAnnotationUTF8("Eyes closed", 1_500_000, 250_000);
            writer.WriteAnnotationUTF8("Stimulus", 2_000_000);
        }

        using var reader = new EDFReader(path, EDFReadFlag.ReadAllAnnotations);
        var header = reader.Header;
        Assert.Equal(EDFileType.EDFPlus, header.FileType);
        Assert.Equal(("Jane Doe", "P-0042", "Female"), (header.PatientName, header.PatientCode, header.Sex));
        Assert.Equal((1980, 5, 17), (header.BirthdateYear, header.BirthdateMonth, header.BirthdateDay));
        Assert.Equal(("ADM-7", "A. Tech", "Amp 3"), (header.AdminCode, header.Technician, header.Equipment));
        Assert.Equal(new DateTime(2024, 3, 1, 9, 30, 15), header.RecordStartDateTime);
        // TotalSignalCount is one more than SignalCount because it includes the EDF+ annotation
        // signal.
        Assert.Equal((2, 3, 3, 1000), (header.SignalCount, header.TotalSignalCount, header.DataRecordCount, header.DataRecordDurationInMilliseconds));
        Assert.Equal(["EEG Fp1", "ECG"], header.Signals.Labels);
        Assert.Equal(["uV", "uV"], header.Signals.PhysicalDimensions);
        Assert.Equal([10, 20], header.Signals.SampleCountPerDataRecords);
        Assert.Equal([30, 60], header.Signals.TotalSamples);
        Assert.Equal(20, EDFTool.GetSignalSampleRate(header, 1));

        // A physical step here is 1000 / 65535 ≈ 0.015, so the 0.02 tolerance allows for one
        // quantisation step.
        var samples = new double[30];
        Assert.Equal(30, reader.ReadPhysicalSamples(0, samples));
        for (var i = 0; i < 30; i++)
        {
            Assert.Equal(i * 1.5, samples[i], 0.02);
        }
        // Signal 1 has its own read position, still at 0, so this reads the first record's values
        // -100..-119 into the start of the reused buffer.
        Assert.Equal(20, reader.ReadPhysicalSamples(1, samples, 0, 20));
        Assert.Equal(-119, samples[19], 0.02);

        Assert.Equal(2, reader.GetAnnotationCount());
        var withDuration = reader.ReadAnnotation(0);
        var withoutDuration = reader.ReadAnnotation(1);
        Assert.Equal(("Eyes closed", 1_500_000L, 250_000L), (withDuration.Annotation, withDuration.OnsetInMicroseconds, withDuration.DurationInMicroseconds));
        // An annotation written without a duration reads back with a duration of -1.
        Assert.Equal(("Stimulus", 2_000_000L, -1L), (withoutDuration.Annotation, withoutDuration.OnsetInMicroseconds, withoutDuration.DurationInMicroseconds));
    }

    [Fact]
    public void BdfPlus_ThreeByteSamples_KeepTheFull24BitRange()
    {
        var path = Path.Combine(folder_, "samples.bdf");
        // These values are the two extremes of the signed 24-bit range plus a mid value and -1,
        // which tests sign handling in the top byte.
        int[] values = [8388607, -8388608, 100000, -1];
        using (var writer = new EDFWriter(path, EDFileType.BDFPlus, 1))
        {
            // Setting the sample frequency to the value count puts all four samples in a single
            // one-second record.
            writer.SetSampleFrequency(0, values.Length);
            writer.SetPhysicalMaximum(0, 1000);
            writer.SetPhysicalMinimum(0, -1000);
            writer.SetDigitalMaximum(0, 8388607);
            writer.SetDigitalMinimum(0, -8388608);
            // Each int is cut to its three low bytes, e.g. -1 becomes FF FF FF, on a little-endian
            // machine where BitConverter puts the low byte first.
            writer.WriteDigital3ByteSamplesBlock(values.SelectMany(v => BitConverter.GetBytes(v).Take(3)).ToArray());
        }

        using var reader = new EDFReader(path);
        var read = new int[values.Length];
        Assert.Equal(EDFileType.BDFPlus, reader.Header.FileType);
        Assert.Equal(values.Length, reader.ReadDigitalSamples(0, read));
        Assert.Equal(values, read);
    }

    [Fact]
    public void SeekTellRewind_MoveTheSamplePositionOfASignal()
    {
        var path = WriteRamp("ramp.edf", null);
        using var reader = new EDFReader(path);
        var sample = new int[1];

        // Signal 0 holds the ramp 0..19, so position 12 holds the value 12. Reading one sample
        // advances the position to 13, so moving -5 from Current gives 8. Moving -1 from End gives
        // 19, the last sample.
        Assert.Equal(12, reader.Seek(0, 12, SeekOrigin.Begin));
        Assert.Equal(12, reader.Tell(0));
        reader.ReadDigitalSamples(0, sample);
        Assert.Equal(12, sample[0]);
        Assert.Equal(8, reader.Seek(0, -5, SeekOrigin.Current));
        Assert.Equal(19, reader.Seek(0, -1, SeekOrigin.End));
        // Seeking on signal 0 leaves signal 1's position untouched.
        Assert.Equal(0, reader.Tell(1));
        reader.Rewind(0);
        Assert.Equal(0, reader.Tell(0));
    }

    [Theory]
    [InlineData(EDFAnnotationSignalPosition.Start, 0)]
    [InlineData(EDFAnnotationSignalPosition.Middle, 1)]
    [InlineData(EDFAnnotationSignalPosition.End, 2)]
    public void AnnotationSignalPosition_PlacesTheAnnotationSignalInTheFile(EDFAnnotationSignalPosition position, int index)
    {
        var path = WriteRamp($"position-{position}.edf", position);

        // Under the EDF header layout, the 16-byte signal labels start at byte 256, one per signal
        // in file order. The expected index is where the annotation signal should sit among the
        // three.
        var label = Encoding.ASCII.GetString(File.ReadAllBytes(path), 256 + 16 * index, 16);
        Assert.Equal("EDF Annotations ", label);
        using var reader = new EDFReader(path, EDFReadFlag.ReadAllAnnotations);
        var samples = new int[20];
        // Data signal 1 is the negative ramp wherever the annotation signal is placed, so the
        // signal indices skip over it.
        reader.ReadDigitalSamples(1, samples);
        Assert.Equal(Enumerable.Range(0, 20).Select(i => -i), samples);
        Assert.Equal("Mark", reader.ReadAnnotation(0).Annotation);
    }

    [Fact]
    public void Open_FileThatIsNotEdf_ThrowsEDFException()
    {
        var path = Path.Combine(folder_, "notes.txt");
        // 600 characters is longer than a 256-byte fixed header, so the failure comes from the
        // content rather than from a short file.
        File.WriteAllText(path, new string('x', 600));

        Assert.Throws<EDFException>(() => new EDFReader(path));
    }

    [Theory]
    [InlineData(EDFileType.EDF, "", 2)]
    [InlineData(EDFileType.BDF, "24BIT", 3)]
    public void PlainEdfAndBdf_WriteThenRead_HaveTheirSamplesAndNoAnnotationSignal(EDFileType fileType, string reserved, int bytesPerSample)
    {
        var path = Path.Combine(folder_, $"plain.{fileType}");
        // Each WriteDigitalSamples call below fills one data record with 10 samples, giving two
        // records.
        using (var writer = new EDFWriter(path, fileType, 1, 10, 100, "uV"))
        {
            writer.SetPatientName("Jane");
            writer.WriteDigitalSamples(Enumerable.Range(0, 10).ToArray());
            writer.WriteDigitalSamples(Enumerable.Range(10, 10).ToArray());
            // Plain EDF and BDF have no annotation signal, so writing an annotation throws.
            Assert.Throws<EDFException>(() => writer.WriteAnnotationUTF8("Mark", 0));
        }

        var bytes = File.ReadAllBytes(path);
        // The header fields checked are the header byte count at offset 184, the reserved field at
        // 192 (blank for EDF, "24BIT" for BDF) and the signal count at 252.
        Assert.Equal(("512     ", reserved, "1   "), (Encoding.ASCII.GetString(bytes, 184, 8), Encoding.ASCII.GetString(bytes, 192, 44).TrimEnd(), Encoding.ASCII.GetString(bytes, 252, 4)));
        // With one signal and no annotation signal, the header is 256 + 256 = 512 bytes, followed
        // by 20 samples of 2 bytes (EDF) or 3 bytes (BDF).
        Assert.Equal(512 + 20 * bytesPerSample, bytes.Length);
        using var reader = new EDFReader(path);
        var samples = new int[20];
        // The patient name comes back in PatientID and RecordID is empty, because plain files do
        // not split these fields into EDF+ subfields.
        Assert.Equal((fileType, 1, "Jane", ""), (reader.Header.FileType, reader.Header.TotalSignalCount, reader.Header.PatientID, reader.Header.RecordID));
        Assert.Equal(20, reader.ReadDigitalSamples(0, samples));
        Assert.Equal(Enumerable.Range(0, 20), samples);
    }

    [Fact]
    public void Latin1Annotation_ReadsBackWithItsNonAsciiCharacters()
    {
        var path = Path.Combine(folder_, "latin1.edf");
        using (var writer = new EDFWriter(path, EDFileType.EDFPlus, 1, 10, 100, "uV"))
        {
            writer.WriteDigitalSamples(new int[10]);
            // The text contains characters outside ASCII and is passed with a duration of -1.
            writer.WriteAnnotationLatin1("Café crème", 0, -1);
        }

        using var reader = new EDFReader(path, EDFReadFlag.ReadAllAnnotations);
        Assert.Equal("Café crème", reader.ReadAnnotation(0).Annotation);
    }

    [Fact]
    public void InvertedPhysicalRange_ReadsBackWithItsPhysicalValues()
    {
        var path = Path.Combine(folder_, "inverted.edf");
        using (var writer = new EDFWriter(path, EDFileType.EDFPlus, 1, 10, 100, "uV"))
        {
            // The maximum is set below the minimum, which flips the digital-to-physical mapping
            // rather than being rejected.
            writer.SetPhysicalMaximum(0, -100);
            writer.SetPhysicalMinimum(0, 100);
            writer.WritePhysicalSamples(Enumerable.Range(0, 10).Select(i => i * 10.0).ToArray());
        }

        using var reader = new EDFReader(path);
        var samples = new double[10];
        reader.ReadPhysicalSamples(0, samples);
        // Values are rounded to two decimals before comparing because of digital quantisation.
        Assert.Equal(Enumerable.Range(0, 10).Select(i => i * 10.0), samples.Select(v => Math.Round(v, 2)));
        Assert.True(reader.Header.Signals.VScaleFactors[0] < 0);
    }

    /// <summary>EDF+ file with two signals of 10 samples a second for 2 seconds: 0, 1, 2, ... and 0, -1, -2, ...</summary>
    private string WriteRamp(string name, EDFAnnotationSignalPosition? position)
    {
        var path = Path.Combine(folder_, name);
        using var writer = new EDFWriter(path, EDFileType.EDFPlus, 2);
        if (position != null)
        {
            writer.SetAnnotationSignalPosition(position.Value);
        }
        for (var s = 0; s < 2; s++)
        {
            writer.SetSampleFrequency(s, 10);
            writer.SetPhysicalMaximum(s, 100);
            writer.SetPhysicalMinimum(s, -100);
            writer.SetDigitalMaximum(s, 1000);
            writer.SetDigitalMinimum(s, -1000);
        }
        for (var second = 0; second < 2; second++)
        {
            writer.WriteDigitalSamples(Enumerable.Range(second * 10, 10).ToArray());
            writer.WriteDigitalSamples(Enumerable.Range(second * 10, 10).Select(i => -i).ToArray());
        }
        writer.WriteAnnotationUTF8("Mark", 500_000);
        return path;
    }
}
