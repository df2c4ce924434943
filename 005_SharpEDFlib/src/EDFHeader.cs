using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpEDFlib
{
    /// <summary>
    /// Recording metadata plus per-signal metadata, settable only inside the class and cloneable
    /// with an optional subset of signals.
    /// </summary>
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

        public int SignalCount
        {
            get;
            private set;
        }

        public int TotalSignalCount
        {
            get;
            // SignalCount excludes annotation signals while this count includes them.
            private set;
        } // Signal including all annotation signals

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

        public EDFHeader DeepClone()
        {
            return DeepClone(null);
        }

        object IDeepCloneable.DeepClone()
        {
            return DeepClone();
        }

        /// <summary>
        /// With a non-null list, the clone keeps only those signal indices in the given order, and
        /// both signal counts become the list length. Duplicates throw from Signal.DeepClone.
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

        #region Signal

        /// <summary>
        /// Per-signal metadata stored as parallel lists, where index i in every list refers to the
        /// same signal.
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

            public List<int> SampleCountPerDataRecords
            {
                get;
                internal set;
            }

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
            /// Null copies every list, otherwise each list is rebuilt from the given indices. Any
            /// index outside a list's range throws when the list is materialized.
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
                    // A repeated index would make the signal count wrong and would give two
                    // entries for one signal.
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
