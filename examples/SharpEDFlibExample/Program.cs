// Writes an EDF+ file with two signals and two annotations through EDFWriter, reads it back through
// EDFHeaderReader and EDFReader, and prints the header, a few physical samples and the annotations.
using SharpEDFlib;

var path = Path.Combine(Path.GetTempPath(), "SharpEDFlibExample.edf");
const int seconds = 5;
// Signal 0 is sampled at 100 Hz and signal 1 at 50 Hz, so each per-second buffer below holds 100
// or 50 values, and five seconds give 500 and 250 samples.
int[] rates = [100, 50];

using (var writer = new EDFWriter(path, EDFileType.EDFPlus, 2))
{
    writer.SetPatientName("Jane Doe");
    writer.SetPatientCode("P-0042");
    writer.SetSex(Sex.Female);
    writer.SetBirthDate(1980, 5, 17);
    writer.SetTechnician("A. Tech");
    writer.SetEquipment("Example amplifier");
    writer.SetStartDateTime(2024, 3, 1, 9, 30, 0);
    string[] labels = ["EEG Fp1", "ECG"];
    for (var s = 0; s < 2; s++)
    {
        writer.SetSampleFrequency(s, rates[s]);
        // The range of ±500 uV maps onto the full 16-bit digital range, a step of 1000 / 65535,
        // about 0.015 uV. The sine peaks of 100 and 200 uV stay well inside it.
        writer.SetPhysicalMaximum(s, 500);
        writer.SetPhysicalMinimum(s, -500);
        writer.SetDigitalMaximum(s, 32767);
        writer.SetDigitalMinimum(s, -32768);
        writer.SetLabel(s, labels[s]);
        writer.SetPhysicalDimension(s, "uV");
    }

    // One second per call and signal, signals in order: 0, 1, 0, 1, ...
    for (var second = 0; second < seconds; second++)
    {
        for (var s = 0; s < 2; s++)
        {
            var buffer = new double[rates[s]];
            for (var i = 0; i < buffer.Length; i++)
            {
                // Each buffer holds one sine cycle per second, with an amplitude of 100 for signal
                // 0 and 200 for signal 1. Using second * rate + i keeps the phase continuous
                // across calls: at second 1, i 25, 100 Hz, the angle is 2π·125/100, and the value
                // is 100.
                buffer[i] = (s + 1) * 100.0 * Math.Sin(2 * Math.PI * (second * rates[s] + i) / rates[s]);
            }
            writer.WritePhysicalSamples(buffer);
        }
    }

    writer.WriteAnnotationUTF8("Eyes closed", 1_500_000, 2_000_000);
    writer.WriteAnnotationUTF8("Stimulus", 3_250_000);
}

// The using block disposes the header reader before EDFReader opens the same path.
using (var headerReader = new EDFHeaderReader(path))
{
    Console.WriteLine($"File: {path}");
    Console.WriteLine($"Type: {headerReader.FileType}, signals incl. annotations: {headerReader.TotalSignalCount}, data records: {headerReader.DataRecordCount}");
}

using var reader = new EDFReader(path, EDFReadFlag.ReadAllAnnotations);
var header = reader.Header;
Console.WriteLine($"Patient: {header.PatientName} ({header.PatientCode}), sex {header.Sex}, born {header.BirthdateYear:D4}-{header.BirthdateMonth:D2}-{header.BirthdateDay:D2}");
Console.WriteLine($"Technician: {header.Technician}, equipment: {header.Equipment}");
Console.WriteLine($"Start: {header.RecordStartDateTime:yyyy-MM-dd HH:mm:ss}, duration {header.FileDurationInSeconds} s, record {header.DataRecordDurationInSeconds} s");
for (var s = 0; s < header.SignalCount; s++)
{
    // This reads five physical samples per signal, printed with two decimals. For signal 0 they
    // are near 0.00, 6.28, 12.53, 18.74 and 24.87, within the digital step.
    var samples = new double[5];
    reader.ReadPhysicalSamples(s, samples);
    Console.WriteLine($"Signal {s}: {header.Signals.Labels[s]} [{header.Signals.PhysicalDimensions[s]}], " +
        $"{EDFTool.GetSignalSampleRate(header, s)} Hz, {header.Signals.TotalSamples[s]} samples, first: " +
        string.Join(", ", samples.Select(v => v.ToString("F2"))));
}
// The annotations are loaded because the reader was opened with EDFReadFlag.ReadAllAnnotations.
for (var i = 0; i < reader.GetAnnotationCount(); i++)
{
    var annotation = reader.ReadAnnotation(i);
    Console.WriteLine($"Annotation {i}: \"{annotation.Annotation}\" at {annotation.OnsetInMicroseconds} µs, duration {annotation.DurationInMicroseconds} µs");
}
