/*
 * Reads an EDF or BDF recording through the native library: Open obtains a native handle and
 * header, and the other methods read samples, move per-signal positions and fetch annotations
 * through that handle. Each read, seek and annotation method first checks that the object is not
 * disposed and that a file is open, and signal arguments are limited to data signals. Open must
 * come before any read; a second Open closes the previous file, and disposal closes it too.
 */
using SharpEDFlib.Helpers;
using SharpEDFlib.Interop;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace SharpEDFlib
{
    public class EDFReader : DisposableObject
    {
        /// <summary>
        /// Copy of the native header filled by the open call; its handle field identifies the file
        /// in every later native call.
        /// </summary>
        private Interop.Header edfhdr_;

        /// <summary>
        /// Set only after Open fully succeeds and cleared by Close.
        /// </summary>
        private bool isOpened_ ;

        public EDFReader()
        {
        }

        public EDFReader(string filePath, EDFReadFlag readFlag = EDFReadFlag.DoNotReadAnnotations)
        {
            Open(filePath, readFlag);
        }

        /// <summary>
        /// Managed view rebuilt on each Open.
        /// </summary>
        public EDFHeader Header
        {
            get;
            private set;
        }

        public unsafe void Open(string filePath, EDFReadFlag readFlag = EDFReadFlag.DoNotReadAnnotations)
        {
            ThrowIfDisposed();

            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("filePath");
            }

            if (isOpened_)
            {
                Close();
            }

            // The native header lists only data signals, so the total including annotation signals
            // is read separately from the raw header; the header reader closes its own file before
            // the native open.
            var totalSignalCount = 0;
            using (var reader = new EDFHeaderReader(filePath))
            {
                 totalSignalCount = reader.TotalSignalCount;
            }

            // The native call fills a buffer sized to the marshalled header struct, which is then
            // copied into edfhdr_. On failure the filetype field is read as a NativeErrorCode to
            // name the error in the exception message.
            var buffer = new byte[Marshal.SizeOf(typeof(Interop.Header))];
            fixed (byte* pBuffer = buffer)
            {
                // Always open as read
                var result = Interop.EDF.edfopen_file_readonly(filePath, (Interop.Header*)pBuffer, (int)readFlag);
                edfhdr_ = *(Interop.Header*)pBuffer;

                ExceptionHelper.ThrowIfNotEqual(result, 0, nameof(Interop.EDF.edfopen_file_readonly), 
                    ((Interop.NativeErrorCode)edfhdr_.filetype).ToString());

                Header = EDFHeader.FromRawHeader(ref edfhdr_, totalSignalCount);
            }

            isOpened_ = true;
        }

        public void Close()
        {
            // Does nothing when no file is open, so repeated calls and calls after a failed Open
            // are allowed; isOpened_ is cleared only after the native close returns 0.
            if (isOpened_)
            {
                ExceptionHelper.ThrowIfNotEqual(Interop.EDF.edfclose_file(edfhdr_.handle), 0, nameof(Interop.EDF.edfclose_file));
                isOpened_ = false;
            }
        }

        /// <summary>
        /// Positions are kept per signal, so moving one signal leaves the others in place.
        /// SeekOrigin's value (Begin 0, Current 1, End 2) is passed as the native origin, and the
        /// native result is returned, with -1 throwing.
        /// </summary>
        public long Seek(int signal, long offset, SeekOrigin seekOrigin)
        {
            ThrowIfDisposed();
            CheckIfOpened();
            CheckSignal(signal);

            var result = Interop.EDF.edfseek(edfhdr_.handle, signal, offset, (int)seekOrigin);
            ExceptionHelper.ThrowIfEqual(result, -1, nameof(Interop.EDF.edfseek));
            return result;
        }

        /// <summary>
        /// Reports one signal's current position as the native call gives it; -1 throws.
        /// </summary>
        public long Tell(int signal)
        {
            ThrowIfDisposed();
            CheckIfOpened();
            CheckSignal(signal);

            var result = Interop.EDF.edftell(edfhdr_.handle, signal);
            ExceptionHelper.ThrowIfEqual(result, -1, nameof(Interop.EDF.edftell));
            return result;
        }

        /// <summary>
        /// Moves one signal's position back to the start; the native call must return 0.
        /// </summary>
        public void Rewind(int signal)
        {
            ThrowIfDisposed();
            CheckIfOpened();
            CheckSignal(signal);
            ExceptionHelper.ThrowIfNotEqual(Interop.EDF.edfrewind(edfhdr_.handle, signal), 0, nameof(Interop.EDF.edfrewind));
        }

        public int ReadPhysicalSamples(int signal, double[] buffer)
        {
            return ReadPhysicalSamples(signal, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads count samples of one signal, from its current position, into buffer starting at
        /// offset. A whole-array read passes the array directly; otherwise the array is pinned and
        /// a pointer to element offset is passed, so the native code writes only from there on.
        /// Returns what the native call returns, with -1 throwing.
        /// </summary>
        public unsafe int ReadPhysicalSamples(int signal, double[] buffer, int offset, int count)
        {
            ThrowIfDisposed();
            CheckIfOpened();
            CheckSignal(signal);
            ArrayHelper.ValidateArray(buffer, offset, count);

            int result;
            if (offset == 0 && count == buffer.Length)
            {
                result = Interop.EDF.edfread_physical_samples(edfhdr_.handle, signal, count, buffer);
            }
            else
            {
                fixed (double* pData = buffer)
                {
                    result = Interop.EDF.edfread_physical_samples(edfhdr_.handle, signal, count, pData + offset);
                }
            }

            ExceptionHelper.ThrowIfEqual(result, -1, nameof(Interop.EDF.edfread_physical_samples));
            return result;
        }

        /// <summary>
        /// Fills row i from data signal i, reading buffer[i].Length samples from that signal's
        /// current position, so rows may differ in length. A null row throws only when reached,
        /// after the earlier rows have already been read.
        /// </summary>
        public void ReadPhysicalSamples(double[][] buffer)
        {
            ThrowIfDisposed();
            CheckIfOpened();

            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (buffer.Length != Header.SignalCount)
            {
                throw new ArgumentException("The number of rows must be equal to the number of signals.", "buffer");
            }

            for (var i = 0; i < Header.SignalCount; ++i)
            {
                if (buffer[i] == null) {
                    throw new ArgumentNullException("buffer");
                }
                ExceptionHelper.ThrowIfEqual(Interop.EDF.edfread_physical_samples(
                    edfhdr_.handle, i, buffer[i].Length, buffer[i]), -1, nameof(Interop.EDF.edfread_physical_samples));
            }
        }

        public int ReadDigitalSamples(int signal, int[] buffer)
        {
            return ReadDigitalSamples(signal, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Same path as the physical overload, but with raw integer sample values.
        /// </summary>
        public unsafe int ReadDigitalSamples(int signal, int[] buffer, int offset, int count)
        {
            ThrowIfDisposed();
            CheckIfOpened();
            CheckSignal(signal);
            ArrayHelper.ValidateArray(buffer, offset, count);

            int result;
            if (offset == 0 && count == buffer.Length)
            {
                result = Interop.EDF.edfread_digital_samples(edfhdr_.handle, signal, count, buffer);
            }
            else
            {
                fixed (int* pData = buffer)
                {
                    result = Interop.EDF.edfread_digital_samples(edfhdr_.handle, signal, count, pData + offset);
                }
            }

            ExceptionHelper.ThrowIfEqual(result, -1, nameof(Interop.EDF.edfread_digital_samples));
            return result;
        }

        /// <summary>
        /// Same row-per-signal scheme as the physical overload, with the same late null-row check.
        /// </summary>
        public void ReadDigitalSamples(int[][] buffer)
        {
            ThrowIfDisposed();
            CheckIfOpened();

            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (buffer.Length != Header.SignalCount)
            {
                throw new ArgumentException("The number of rows must be equal to the number of signals.", "buffer");
            }

            for (var i = 0; i < Header.SignalCount; ++i)
            {
                if (buffer[i] == null)
                {
                    throw new ArgumentNullException("buffer");
                }
                ExceptionHelper.ThrowIfEqual(Interop.EDF.edfread_digital_samples(
                    edfhdr_.handle, i, buffer[i].Length, buffer[i]), -1, nameof(Interop.EDF.edfread_digital_samples));
            }
        }

        /// <summary>
        /// Returns the annotation count stored in the native header at open, cast to int.
        /// </summary>
        public int GetAnnotationCount()
        {
            ThrowIfDisposed();
            CheckIfOpened();

            return (int)edfhdr_.annotations_in_file;
        }

        /// <summary>
        /// n is zero-based and must be below the stored annotation count; the native call fills a
        /// default struct, which FromRawAnnotation converts.
        /// </summary>
        public unsafe EDFAnnotation ReadAnnotation(int n)
        {
            ThrowIfDisposed();
            CheckIfOpened();

            if (n < 0 || n >= edfhdr_.annotations_in_file)
            {
                throw new ArgumentOutOfRangeException("n");
            }

            Interop.Annotation annotation = default;
            ExceptionHelper.ThrowIfNotEqual(Interop.EDF.edf_get_annotation(edfhdr_.handle, n, &annotation), 0, nameof(Interop.EDF.edf_get_annotation));
            return EDFAnnotation.FromRawAnnotation(ref annotation);
        }

        /// <summary>
        /// The native handle is an unmanaged resource, so disposal closes it here.
        /// </summary>
        protected override void DisposeUnmanaged()
        {
            Close();
        }

        private void CheckIfOpened()
        {
            if (!isOpened_) { 
                throw new EDFException("File is not opened yet.");
            }
        }

        /// <summary>
        /// Only data signals, 0 to SignalCount - 1, are valid, so annotation signals counted in
        /// TotalSignalCount cannot be selected.
        /// </summary>
        private void CheckSignal(int signal)
        {
            if (signal < 0 || signal >= Header.SignalCount)
            {
                throw new ArgumentOutOfRangeException("signal");
            }
        }
    }
}
