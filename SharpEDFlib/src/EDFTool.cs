/*
 * Static helpers around EDF recordings: the linear mapping between digital sample values and
 * physical values, sample rate from a header, the native library's version and file-in-use check,
 * and a repair that writes a derived data record count into a header whose stored count is -1. The
 * conversion methods share one model: physical = (digital + offset) * vScale.
 */
using SharpEDFlib.Helpers;
using SharpEDFlib.Interop;
using System;
using System.IO;
using System.Text;

namespace SharpEDFlib
{
    public static class EDFTool
    {
        /// <summary>
        /// Equal physical limits pass and give scale 0, which the other helpers then reject because
        /// they require vScale &gt; 0.
        /// </summary>
        public static double CalculateVScale(double physicalMinimum, double physicalMaximum, int digitalMinimum, int digitalMaximum)
        {
            #region Arguments Check
            if (physicalMaximum < physicalMinimum)
            {
                throw new ArgumentOutOfRangeException("physicalMaximum");
            }

            if (digitalMaximum <= digitalMinimum)
            {
                throw new ArgumentOutOfRangeException("digitalMaximum");
            }
            #endregion

            return (physicalMaximum - physicalMinimum) / (digitalMaximum - digitalMinimum);
        }

        /// <summary>
        /// The offset is chosen so digitalMaximum maps to physicalMaximum; with vScale 0.5,
        /// physicalMaximum 10 and digitalMaximum 15, the offset is 20 - 15 = 5.
        /// </summary>
        public static double CalculateDigitalOffset(double physicalMaximum, int digitalMaximum, double vScale)
        {
            #region Arguments Check
            if (vScale <= 0)
            {
                throw new ArgumentException("vScale");
            }
            #endregion

            return physicalMaximum / vScale - digitalMaximum;
        }

        /// <summary>
        /// Continuing the example with offset 5 and vScale 0.5, digital 15 gives (15 + 5) * 0.5 =
        /// 10.
        /// </summary>
        public static double CalculatePhysicalValue(int digitalValue, double vScale, double digitalOffset)
        {
            #region Arguments Check
            if (vScale <= 0)
            {
                throw new ArgumentException("vScale");
            }
            #endregion

            return (digitalValue + digitalOffset) * vScale;
        }

        /// <summary>
        /// Math.Round defaults to rounding halves to even: with vScale 0.5 and offset 0, physical
        /// 1.25 gives 2.5 and rounds to 2, while 1.75 gives 3.5 and rounds to 4.
        /// </summary>
        public static int CalculateDigitalValue(double physicalValue, double vScale, double digitalOffset)
        {
            #region Arguments Check
            if (vScale <= 0)
            {
                throw new ArgumentException("vScale");
            }
            #endregion

            return (int)Math.Round(physicalValue / vScale - digitalOffset);
        }

        /// <summary>
        /// Samples per record times 1000 over record milliseconds, in integer arithmetic: 128
        /// samples in 500 ms gives 256, and 3 samples in 2000 ms gives 1.
        /// </summary>
        public static int GetSignalSampleRate(EDFHeader edfHeader, int signal)
        {
            #region Arguments Check
            if (edfHeader == null)
            {
                throw new ArgumentNullException("edfHeader");
            }
            if (signal < 0 || signal >= edfHeader.SignalCount)
            {
                throw new ArgumentOutOfRangeException("signal");
            }
            #endregion

            return edfHeader.Signals.SampleCountPerDataRecords[signal] * 1000 / edfHeader.DataRecordDurationInMilliseconds;
        }

        public static int GetEDFlibVersion()
        {
            return EDF.edflib_version();
        }

        public static string GetEDFlibVersionString()
        {
            var version = GetEDFlibVersion();
            // The native version number encodes major times 100 plus minor, e.g. 125 gives "1.25".
            // The minor part is zero-padded to two digits, so 105 gives "1.05".
            return $"{version / 100}.{version % 100:D2}";
        }

        public static bool IsFileInUse(string filePath)
        {
            #region Arguments Check
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("filePath");
            }
            #endregion

            // The native call returns 1 when the file is in use; any other value reads as not in
            // use.
            return EDF.edflib_is_file_used(filePath) == 1;
        }

        /// <summary>
        /// Opens read-write because the repair writes into the header.
        /// </summary>
        public static bool CorrectDataRecordCount(string filePath)
        {
            #region Arguments Check
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("filePath");
            }
            #endregion

            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite))
            {
                return CorrectDataRecordCount(fs);
            }
        }

        /// <summary>
        /// Returns false without writing when the stored count is not -1. Otherwise it writes the
        /// count derived by EDFHeaderReader at offset 236, left-aligned and space-padded to the
        /// 8-character field, so 10 becomes "10" plus six spaces. The stream must be seekable and
        /// writable; its position is restored and it stays open.
        /// </summary>
        public static bool CorrectDataRecordCount(Stream stream)
        {
            #region Arguments Check
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            #endregion

            var reader = new EDFHeaderReader(stream, true);
            if (reader.DataRecordCount != -1)
            {
                return false;
            }

            var correctDataRecordCount = reader.CorrectDataRecordCount;
            if (correctDataRecordCount < 0)
            {
                throw new EDFException($"Invalid data record count: {correctDataRecordCount}.");
            }
            // Eight characters hold at most 99,999,999.
            if (correctDataRecordCount >= 100000000)
            {
                throw new EDFException($"Data record count too big: {correctDataRecordCount}.");
            }

            var dataRecordCountStr = correctDataRecordCount.ToString().PadRight(8);
            var dataRecordCountBytes = Encoding.ASCII.GetBytes(dataRecordCountStr);

            var oldPosition = stream.Position;
            try
            {
                stream.Seek(236, SeekOrigin.Begin);
                stream.Write(dataRecordCountBytes, 0, dataRecordCountBytes.Length);

                return true;
            }
            finally
            {
                stream.Position = oldPosition;
            }
        }
    }
}
