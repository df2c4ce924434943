/*
 * Reads the raw text header of an EDF, EDF+, BDF or BDF+ stream directly, without the native
 * library, to learn the file type, whether an EDF+ or BDF+ file is continuous, the signal count
 * including annotation signals, and the data record count. The constructor does all parsing in a
 * fixed order: main header bytes, file type, signal count, then record count. When the stored
 * record count is -1, it also reads the signal headers, sums the bytes of one data record and
 * derives the count from the stream length. Each read restores the stream position afterwards.
 */
using System.IO;
using System.Text;

namespace SharpEDFlib
{
    public class EDFHeaderReader : DisposableObject
    {
        /// <summary>
        /// Size of the main header and also of each per-signal header block.
        /// </summary>
        public const int EDFHeaderSizeInBytes = 256;

        private Stream stream_;
        private bool leaveOpen_;

        private byte[] header_;
        private byte[] signalHeader_;

        /// <summary>
        /// Opens the file itself with leaveOpen false, so disposing the reader closes it.
        /// </summary>
        public EDFHeaderReader(string filePath)
            : this(File.OpenRead(filePath))
        {
        }

        public EDFHeaderReader(Stream stream, bool leaveOpen = false)
        {
            stream_ = stream;
            leaveOpen_ = leaveOpen;

            // Each step needs the one before: the type check reads header_, the count parsers
            // require a known type, and ReadSignalHeader sizes its buffer from
            // SignalHeaderSizeInBytes.
            ReadEDFHeader();

            bool isContinuous;
            FileType = GetFileType(out isContinuous);
            if (FileType == EDFileType.Unknown)
            {
                throw new EDFException("Invalid EDF file.");
            }
            
            IsContinuous = isContinuous;
            TotalSignalCount = GetSignalCount();
            SignalHeaderSizeInBytes = TotalSignalCount * EDFHeaderSizeInBytes;
            DataRecordCount = GetDataRecordCount();

            if (DataRecordCount == -1)
            {
                ReadSignalHeader();

                // Signal header fields are stored field by field across all signals, and the
                // fields before samples-per-record take 216 bytes per signal, so that 8-character
                // field for signal i starts at TotalSignalCount * 216 + i * 8.
                var offset = TotalSignalCount * 216;
                var sampleCounts = new int[TotalSignalCount];
                for (var i = 0; i < TotalSignalCount; i++)
                {
                    var sampleCountStr = Encoding.ASCII.GetString(signalHeader_, offset + i * 8, 8);
                    // int.TryParse with default styles accepts the space padding, so "256     "
                    // parses as 256.
                    if (!int.TryParse(sampleCountStr, out sampleCounts[i]) || sampleCounts[i] < 0)
                    {
                        throw new EDFException($"Invalid number of samples: {sampleCountStr}.");
                    }
                }

                // One data record holds every signal's samples back to back, 2 bytes each in EDF
                // and 3 in BDF. Example: EDF with 256 and 1 samples per record gives 514 bytes; a
                // 6,008-byte stream with 768 header bytes holds (6008 - 768) / 514 = 10 whole
                // records, the trailing 100 bytes dropped by integer division.
                long dataRecordSize = 0;
                for (var i = 0; i < TotalSignalCount; i++)
                {
                    if (FileType == EDFileType.EDF || FileType == EDFileType.EDFPlus)
                    {
                        dataRecordSize += (long)sampleCounts[i] * 2;
                    }
                    else if (FileType == EDFileType.BDF || FileType == EDFileType.BDFPlus)
                    {
                        dataRecordSize += (long)sampleCounts[i] * 3;
                    }
                }

                // Guards the division below: zero signals or all-zero sample counts give a size of
                // 0.
                if (dataRecordSize <= 0)
                {
                    throw new EDFException($"Invalid data record size: {dataRecordSize}.");
                }

                CorrectDataRecordCount = (int)((stream_.Length - EDFHeaderSizeInBytes - SignalHeaderSizeInBytes) / dataRecordSize);
            }
            else
            {
                // A stored count other than -1 is taken unchanged, even when negative.
                CorrectDataRecordCount = DataRecordCount;
            }
        }

        public EDFileType FileType
        {
            get;
        }

        public bool IsContinuous
        {
            get;
        }

        public bool IsKnownFileType
        {
            get { return FileType != EDFileType.Unknown; }
        }

        public int TotalSignalCount
        {
            get;
        } // Signal including all annotation signals

        public int SignalHeaderSizeInBytes
        {
            get;
        }

        public int DataRecordCount
        {
            get;
        }

        public int CorrectDataRecordCount
        {
            get;
        }

        /// <summary>
        /// -1 is the value that marks the stored count as unknown; any other parsed value counts as
        /// correct.
        /// </summary>
        public bool IsDataRecordCountCorrect()
        {
            return DataRecordCount != -1;
        }

        /// <summary>
        /// Closes the stream only when this reader owns it.
        /// </summary>
        protected override void DisposeManaged()
        {
            if (!leaveOpen_)
            {
                stream_.Dispose();
                stream_ = null;
            }
        }

        /// <summary>
        /// Reads bytes 0..255 from the start whatever the current position, then puts the position
        /// back, even if the read throws, so a caller's stream is left where it was.
        /// </summary>
        private void ReadEDFHeader()
        {
            if (stream_.Length < EDFHeaderSizeInBytes)
            {
                throw new EDFException("EDF header is too short.");
            }

            header_ = new byte[EDFHeaderSizeInBytes];

            var oldPosition = stream_.Position;
            try
            {
                stream_.Seek(0, SeekOrigin.Begin);
                stream_.Read(header_, 0, header_.Length);
            }
            finally
            {
                stream_.Position = oldPosition;
            }
        }

        /// <summary>
        /// Reads the per-signal blocks that follow the 256-byte main header; the length check makes
        /// sure all TotalSignalCount blocks are present.
        /// </summary>
        private void ReadSignalHeader()
        {
            if (stream_.Length < EDFHeaderSizeInBytes + SignalHeaderSizeInBytes)
            {
                throw new EDFException("EDF header is too short.");
            }

            signalHeader_ = new byte[SignalHeaderSizeInBytes];

            var oldPosition = stream_.Position;
            try
            {
                stream_.Seek(EDFHeaderSizeInBytes, SeekOrigin.Begin);
                stream_.Read(signalHeader_, 0, signalHeader_.Length);
            }
            finally
            {
                stream_.Position = oldPosition;
            }
        }

        /// <summary>
        /// The first eight bytes tell EDF from BDF; bytes 192 to 195 carry the EDF+ or BDF+ marker
        /// and byte 196 a C for continuous or D for discontinuous. A marker with any other byte
        /// 196, or no marker, falls back to plain EDF or BDF. isContinuous starts true, so only a D
        /// makes it false.
        /// </summary>
        private EDFileType GetFileType(out bool isContinuous)
        {
            isContinuous = true;

            if (header_[0] == 0x30 &&
                header_[1] == 0x20 &&
                header_[2] == 0x20 &&
                header_[3] == 0x20 &&
                header_[4] == 0x20 &&
                header_[5] == 0x20 &&
                header_[6] == 0x20 &&
                header_[7] == 0x20) // .edf
            {
                if (header_[192] == 0x45 && // E
                    header_[193] == 0x44 && // D
                    header_[194] == 0x46 && // F
                    header_[195] == 0x2B) // +
                {
                    if (header_[196] == 0x43 || header_[196] == 0x44) // C or D
                    {
                        if (header_[196] == 0x44)
                        {
                            isContinuous = false;
                        }

                        return EDFileType.EDFPlus;
                    }
                    else
                    {
                        return EDFileType.EDF;
                    }
                }
                else
                {
                    return EDFileType.EDF;
                }
            }
            else if (
                header_[0] == 0xFF &&
                header_[1] == 0x42 &&
                header_[2] == 0x49 &&
                header_[3] == 0x4F &&
                header_[4] == 0x53 &&
                header_[5] == 0x45 &&
                header_[6] == 0x4D &&
                header_[7] == 0x49) // .bdf
            {
                if (header_[192] == 0x42 && // B
                    header_[193] == 0x44 && // D
                    header_[194] == 0x46 && // F
                    header_[195] == 0x2B) // +
                {
                    if (header_[196] == 0x43 || header_[196] == 0x44) // C or D
                    {
                        if (header_[196] == 0x44)
                        {
                            isContinuous = false;
                        }

                        return EDFileType.BDFPlus;
                    }
                    else
                    {
                        return EDFileType.BDF;
                    }
                }
                else
                {
                    return EDFileType.BDF;
                }
            }
            else
            {
                return EDFileType.Unknown;
            }
        }

        private int GetSignalCount()
        {
            if (!IsKnownFileType)
            {
                throw new EDFException("Invalid EDF/EDF+/BDF/BDF+ file.");
            }

            // The signal count is the last 4 characters of the main header; negative values are
            // rejected.
            var signalCountStr = Encoding.ASCII.GetString(header_, 252, 4);
            int result;
            if (!int.TryParse(signalCountStr, out result) || result < 0)
            {
                throw new EDFException($"Invalid signal count: {signalCountStr}.");
            }

            return result;
        }

        private int GetDataRecordCount()
        {
            if (!IsKnownFileType)
            {
                throw new EDFException("Invalid EDF/EDF+/BDF/BDF+ file.");
            }

            // The record count is 8 characters at offset 236; unlike the signal count, negatives
            // pass, so -1 reaches the constructor.
            var dataRecordCountStr = Encoding.ASCII.GetString(header_, 236, 8);
            int result;
            if (!int.TryParse(dataRecordCountStr, out result))
            {
                throw new EDFException($"Invalid data records count: {dataRecordCountStr}.");
            }

            return result;
        }
    }
}
