/*
 * Describes an opened recording's header as managed values: patient and recording identity, start
 * time, record counts and durations, and per-signal calibration held in Signal as parallel lists
 * indexed by signal number. FromRawHeader copies these out of the native header struct that
 * EDFReader.Open receives, deriving each signal's scale and offset and the byte size of the
 * header. DeepClone copies the header and can keep only chosen signals in a chosen order, so a
 * caller can filter a copy without touching the reader's instance. All setters are private or
 * internal, so outside code sees the header as read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpEDFlib.Helpers;
using SharpEDFlib.Interop;

namespace SharpEDFlib
{
    public class EDFHeader : IDeepCloneable<EDFHeader>, IDeepCloneable
    {
        public string PatientID
        {
            get;
            private set;
        }

        public string PatientCode
        {
            get;
            private set;
        }

        public string Sex
        {
            get;
            private set;
        }

        /// <summary>
        /// Birthdate as text, kept alongside the separate year, month and day fields; both come
        /// from the native header and are not compared with each other.
        /// </summary>
        public string DOB
        {
            get;
            private set;
        }

        public int BirthdateYear
        {
            get;
            private set;
        }

        public int BirthdateMonth
        {
            get;
            private set;
        }

        public int BirthdateDay
        {
            get;
            private set;
        }

        public string PatientName
        {
            get;
            private set;
        }

        public string PatientAdditional
        {
            get;
            private set;
        }

        public string RecordID
        {
            get;
            private set;
        }

        public string AdminCode
        {
            get;
            private set;
        }

        public string Technician
        {
            get;
            private set;
        }

        public string Equipment
        {
            get;
            private set;
        }

        public string RecordingAdditional
        {
            get;
            private set;
        }

        public DateTime RecordStartDateTime
        {
            get;
            private set;
        }

        public int DataRecordCount
        {
            get;
            private set;
        }

        public EDFileType FileType
        {
            get;
            private set;
        }

        /// <summary>
        /// Truncated toward zero to whole milliseconds, while DataRecordDurationInSeconds keeps the
        /// fraction; a record of 0.0005 s reads 0 here.
        /// </summary>
        public int DataRecordDurationInMilliseconds
        {
            get;
            private set;
        }

        public double DataRecordDurationInSeconds
        {
            get;
            private set;
        }

        /// <summary>
        /// Counts only the data signals listed by the native header and equals the length of every
        /// list in Signals, both after FromRawHeader and after a filtered DeepClone.
        /// </summary>
        public int SignalCount
        {
            get;
            private set;
        }

        public int TotalSignalCount
        {
            get;
            private set;
        } // Signal including all annotation signals

        /// <summary>
        /// Truncated to whole milliseconds in the same way as the data record duration.
        /// </summary>
        public int FileDurationInMilliseconds
        {
            get;
            private set;
        }

        public double FileDurationInSeconds
        {
            get;
            private set;
        }

        /// <summary>
        /// Header length in bytes: one 256-byte block for the main header and one per signal,
        /// annotation signals included, so 3 signals give 1,024 bytes.
        /// </summary>
        public int SizeInBytes
        {
            get;
            private set;
        }

        public Signal Signals
        {
            get;
            internal set;
        }

        /// <summary>
        /// Full copy, the same as passing null as the signal selection.
        /// </summary>
        public EDFHeader DeepClone()
        {
            return DeepClone(null);
        }

        /// <summary>
        /// Lets callers holding only the untyped interface get the same full copy.
        /// </summary>
        object IDeepCloneable.DeepClone()
        {
            return DeepClone();
        }

        /// <summary>
        /// With a selection, SignalCount and TotalSignalCount both become the number of chosen
        /// indices, and Signals holds only those entries in the given order; every other field,
        /// SizeInBytes included, is copied unchanged. Selecting [2, 0] yields SignalCount 2 with
        /// the old signal 2 first. Repeated or out-of-range indices fail inside Signal.DeepClone.
        /// </summary>
        public EDFHeader DeepClone(IEnumerable<int> signals)
        {
            return new EDFHeader()
            {
                PatientID = PatientID,
                PatientCode = PatientCode,
                Sex = Sex,
                DOB = DOB,
                BirthdateYear = BirthdateYear,
                BirthdateMonth = BirthdateMonth,
                BirthdateDay = BirthdateDay,
                PatientName = PatientName,
                PatientAdditional = PatientAdditional,
                RecordID = RecordID,
                AdminCode = AdminCode,
                Technician = Technician,
                Equipment = Equipment,
                RecordingAdditional = RecordingAdditional,

                RecordStartDateTime = RecordStartDateTime,
                DataRecordCount = DataRecordCount,
                FileType = FileType,

                DataRecordDurationInMilliseconds = DataRecordDurationInMilliseconds,
                DataRecordDurationInSeconds = DataRecordDurationInSeconds,
                SignalCount = signals != null ? signals.Count() : SignalCount,
                TotalSignalCount = signals != null ? signals.Count() : TotalSignalCount,
                FileDurationInMilliseconds = FileDurationInMilliseconds,
                FileDurationInSeconds = FileDurationInSeconds,

                Signals = Signals.DeepClone(signals),
                SizeInBytes = SizeInBytes
            };
        }

        #region Static Methods

        /// <summary>
        /// Builds the header from the native header struct. The native side counts durations in
        /// units of 100 nanoseconds and lists only the data signals; totalSignalCount includes the
        /// annotation signals.
        /// </summary>
        public static unsafe EDFHeader FromRawHeader(ref Interop.Header hdr, int totalSignalCount)
        {
            // Each loop iteration appends one entry to every one of these twelve lists, so index i
            // means the same data signal in all of them.
            var signals = new Signal()
            {
                Labels = new List<string>(),
                TransducerTypes = new List<string>(),
                PhysicalDimensions = new List<string>(),
                PhysicalMinimums = new List<double>(),
                PhysicalMaximums = new List<double>(),
                DigitalMinimums = new List<int>(),
                DigitalMaximums = new List<int>(),
                VScaleFactors = new List<double>(),
                VOffsets = new List<double>(),
                Prefilterings = new List<string>(),
                SampleCountPerDataRecords = new List<int>(),
                TotalSamples = new List<int>()
            };

            // signalparam is a fixed-size struct array reached through its first element e0;
            // pinning it and adding i to the pointer walks the array. Only the first edfsignals
            // entries are read.
            fixed (Interop.SignalHeader* pSignals = &hdr.signalparam.e0)
            {
                for (var i = 0; i < hdr.edfsignals; i++)
                {
                    var signal = pSignals + i;
                    signals.Labels.Add(StringHelper.CStrToString(signal->label, true));
                    signals.TransducerTypes.Add(StringHelper.CStrToString(signal->transducer, true));
                    signals.PhysicalDimensions.Add(StringHelper.CStrToString(signal->physdimension, true));
                    signals.PhysicalMinimums.Add(signal->phys_min);
                    signals.PhysicalMaximums.Add(signal->phys_max);
                    signals.DigitalMinimums.Add(signal->dig_min);
                    signals.DigitalMaximums.Add(signal->dig_max);
                    // Not through EDFTool, whose checks are for signals to write: a read signal whose
                    // physical maximum is below its minimum is inverted and gets a negative scale.
                    var vScale = (signal->phys_max - signal->phys_min) / (signal->dig_max - signal->dig_min);
                    signals.VScaleFactors.Add(vScale);
                    // The offset makes physical = (digital + offset) * scale hit both ends: with
                    // physical -3200..3200 and digital -32768..32767, scale is 6400/65535 and
                    // offset is 32767.5 - 32767 = 0.5, so digital 32767 maps to 3200 and -32768 to
                    // -3200.
                    signals.VOffsets.Add(signal->phys_max / vScale - signal->dig_max);
                    signals.Prefilterings.Add(StringHelper.CStrToString(signal->prefilter, true));
                    signals.SampleCountPerDataRecords.Add(signal->smp_in_datarecord);
                    // The per-file sample total is narrowed to int here.
                    signals.TotalSamples.Add((int)signal->smp_in_file);
                }
            }

            // Native times count EDFLIB_TIME_DIMENSION units per second, so this is the number of
            // units in one millisecond; a record lasting exactly EDFLIB_TIME_DIMENSION units gives
            // 1000 ms and 1.0 s below.
            var timeUnitsPerMillisecond = EDF.EDFLIB_TIME_DIMENSION / 1000;
            // hdr arrives by ref and may live on the heap, so it is pinned before its fixed-size
            // text buffers are read through a pointer.
            fixed (Interop.Header* p = &hdr)
            {
                // The start time is built from whole fields, then the sub-second part is added as
                // ticks; multiplying by TicksPerSecond before dividing by the time dimension keeps
                // the fraction, so half a second of units adds 5,000,000 ticks. Out-of-range date
                // or time fields make the DateTime constructor throw. Each duration is stored both
                // as truncated milliseconds and as fractional seconds.
                return new EDFHeader()
                {
                    PatientID = StringHelper.CStrToString(p->patient, true),
                    PatientCode = StringHelper.CStrToString(p->patientcode, true),
                    Sex = StringHelper.CStrToString(p->sex, true),
                    DOB = StringHelper.CStrToString(p->birthdate, true),
                    BirthdateYear = p->birthdate_year,
                    BirthdateMonth = p->birthdate_month,
                    BirthdateDay = p->birthdate_day,
                    PatientName = StringHelper.CStrToString(p->patient_name, true),
                    PatientAdditional = StringHelper.CStrToString(p->patient_additional, true),
                    RecordID = StringHelper.CStrToString(p->recording, true),
                    AdminCode = StringHelper.CStrToString(p->admincode, true),
                    Technician = StringHelper.CStrToString(p->technician, true),
                    Equipment = StringHelper.CStrToString(p->equipment, true),
                    RecordingAdditional = StringHelper.CStrToString(p->recording_additional, true),

                    RecordStartDateTime = new DateTime(p->startdate_year, p->startdate_month, p->startdate_day,
                        p->starttime_hour, p->starttime_minute, p->starttime_second)
                        .AddTicks(p->starttime_subsecond * TimeSpan.TicksPerSecond / EDF.EDFLIB_TIME_DIMENSION),
                    DataRecordCount = (int)p->datarecords_in_file,
                    FileType = (EDFileType)p->filetype,

                    DataRecordDurationInMilliseconds = (int)(p->datarecord_duration / timeUnitsPerMillisecond),
                    DataRecordDurationInSeconds = (double)p->datarecord_duration / EDF.EDFLIB_TIME_DIMENSION,
                    SignalCount = p->edfsignals,
                    TotalSignalCount = totalSignalCount,
                    FileDurationInMilliseconds = (int)(p->file_duration / timeUnitsPerMillisecond),
                    FileDurationInSeconds = (double)p->file_duration / EDF.EDFLIB_TIME_DIMENSION,

                    Signals = signals,
                    SizeInBytes = EDFHeaderReader.EDFHeaderSizeInBytes * (totalSignalCount + 1)
                };
            }
        }

        #endregion

        #region Signal

        /// <summary>
        /// Per-signal header values stored as parallel lists: position i in every list describes
        /// the same signal, and VScaleFactors with VOffsets give physical = (digital + offset) *
        /// scale.
        /// </summary>
        public class Signal : IDeepCloneable<Signal>, IDeepCloneable
        {
            public List<string> Labels
            {
                get;
                internal set;
            }

            public List<string> TransducerTypes
            {
                get;
                internal set;
            }

            public List<string> PhysicalDimensions
            {
                get;
                internal set;
            }

            public List<double> PhysicalMinimums
            {
                get;
                internal set;
            }

            public List<double> PhysicalMaximums
            {
                get;
                internal set;
            }

            public List<int> DigitalMinimums
            {
                get;
                internal set;
            }

            public List<int> DigitalMaximums
            {
                get;
                internal set;
            }

            public List<double> VScaleFactors
            {
                get;
                internal set;
            }

            public List<double> VOffsets
            {
                get;
                internal set;
            }

            public List<string> Prefilterings
            {
                get;
                internal set;
            }

            /// <summary>
            /// Samples that one data record holds for each signal.
            /// </summary>
            public List<int> SampleCountPerDataRecords
            {
                get;
                internal set;
            }

            /// <summary>
            /// Samples each signal has over the whole file.
            /// </summary>
            public List<int> TotalSamples
            {
                get;
                internal set;
            }

            public Signal DeepClone()
            {
                return DeepClone(null);
            }

            object IDeepCloneable.DeepClone()
            {
                return DeepClone();
            }

            /// <summary>
            /// Null copies every list into new lists. A selection picks entries by index in the
            /// order given, so it can drop and reorder signals, and an empty selection gives empty
            /// lists. Duplicates are rejected first, and an index outside 0..Count-1 makes the List
            /// indexer throw ArgumentOutOfRangeException. The selection is enumerated again for
            /// each list, so it must yield the same indices every time.
            /// </summary>
            public Signal DeepClone(IEnumerable<int> signals)
            {
                if (signals == null)
                {
                    return new Signal()
                    {
                        Labels = Labels.ToList(),
                        TransducerTypes = TransducerTypes.ToList(),
                        PhysicalDimensions = PhysicalDimensions.ToList(),
                        PhysicalMinimums = PhysicalMinimums.ToList(),
                        PhysicalMaximums = PhysicalMaximums.ToList(),
                        DigitalMinimums = DigitalMinimums.ToList(),
                        DigitalMaximums = DigitalMaximums.ToList(),
                        VScaleFactors = VScaleFactors.ToList(),
                        VOffsets = VOffsets.ToList(),
                        Prefilterings = Prefilterings.ToList(),
                        SampleCountPerDataRecords = SampleCountPerDataRecords.ToList(),
                        TotalSamples = TotalSamples.ToList()
                    };
                }
                else
                {
                    // Comparing the distinct count with the full count catches any repeat: [1, 3,
                    // 1] has 2 distinct values out of 3.
                    if (signals.Distinct().Count() != signals.Count())
                    {
                        throw new EDFException("Duplicate signals.");
                    }

                    return new Signal()
                    {
                        Labels = signals.Select(idx => Labels[idx]).ToList(),
                        TransducerTypes = signals.Select(idx => TransducerTypes[idx]).ToList(),
                        PhysicalDimensions = signals.Select(idx => PhysicalDimensions[idx]).ToList(),
                        PhysicalMinimums = signals.Select(idx => PhysicalMinimums[idx]).ToList(),
                        PhysicalMaximums = signals.Select(idx => PhysicalMaximums[idx]).ToList(),
                        DigitalMinimums = signals.Select(idx => DigitalMinimums[idx]).ToList(),
                        DigitalMaximums = signals.Select(idx => DigitalMaximums[idx]).ToList(),
                        VScaleFactors = signals.Select(idx => VScaleFactors[idx]).ToList(),
                        VOffsets = signals.Select(idx => VOffsets[idx]).ToList(),
                        Prefilterings = signals.Select(idx => Prefilterings[idx]).ToList(),
                        SampleCountPerDataRecords = signals.Select(idx => SampleCountPerDataRecords[idx]).ToList(),
                        TotalSamples = signals.Select(idx => TotalSamples[idx]).ToList()
                    };
                }
            }
        }

        #endregion
    }
}
