using SharpEDFlib.Helpers;
using SharpEDFlib.Interop;
using System;
using static SharpEDFlib.Interop.EDF;

namespace SharpEDFlib
{
    /// <summary>
    /// Writes <see cref="EDFileType.EDF"/>, <see cref="EDFileType.EDFPlus"/>, <see cref="EDFileType.BDF"/> or <see cref="EDFileType.BDFPlus"/> files with a simple API.
    /// </summary>
    public class EDFWriter : DisposableObject
    {
        /// <summary>
        /// Set only after a native open succeeds, so a failed open leaves the writer closed and
        /// every other member throws through CheckIfOpened.
        /// </summary>
        private bool isOpened_;

        /// <summary>
        /// Native handle returned by the open call; only meaningful while isOpened_ is true, and
        /// reset to -1 on close.
        /// </summary>
        private int handle_;
        /// <summary>
        /// Signal count given at open time; CheckSignal uses it as the exclusive upper bound for
        /// signal indexes, so index 3 is rejected when 3 signals were opened.
        /// </summary>
        private int signals_;

        /// <summary>
        /// Initializes a new instance of the <see cref="EDFWriter"/> class that can be used to open a file.
        /// </summary>
        public EDFWriter()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EDFWriter"/> class and opens the file with specified parameters.
        /// </summary>
        /// <param name="filePath">The path to the file to be opened.</param>
        /// <param name="fileType">The type of the file to be opened.</param>
        /// <param name="signals">The number of signals to be added to the file. This number must be between 1 and 512.</param>
        /// <exception cref="ArgumentException"><paramref name="filePath"/> is <see langword="null"/> or empty.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public EDFWriter(string filePath, EDFileType fileType, int signals)
        {
            // Open does the validation, so a failed open makes the constructor throw and no usable
            // writer is returned.
            Open(filePath, fileType, signals);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EDFWriter"/> class with specified parameters that can
        /// be used to open a file.
        /// </summary>
        /// <param name="filePath">The path to the file to be opened.</param>
        /// <param name="fileType">The type of the file to be opened.</param>
        /// <param name="signals">The number of signals to be added to the file. This number must be between 1 and 512.</param>
        /// <param name="sampleFrequency">The sample frequency of all the signals.</param>
        /// <param name="physicalMaximumMinimum">The physical maximum and minimum that will be specified for all the signals.</param>
        /// <param name="physicalDimension">The physical dimension that will be set for all the signals.</param>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public EDFWriter(string filePath, EDFileType fileType, int signals, int sampleFrequency, double physicalMaximumMinimum, string physicalDimension)
        {
            // This overload passes filePath to the native call without the null or empty check the
            // three-argument Open performs.
            Open(filePath, fileType, signals, sampleFrequency, physicalMaximumMinimum, physicalDimension);
        }

        /// <summary>
        /// Opens the file with an extension based on <see cref="EDFileType"/> passed in parameters
        /// located at the specified path.
        /// </summary>
        /// <param name="filePath">The path to the file to be opened.</param>
        /// <param name="fileType">The type of the file to be opened.</param>
        /// <param name="signals">The number of signals to be added to the file. This number must be between 1 and 512.</param>
        /// <exception cref="ArgumentException"><paramref name="filePath"/> is <see langword="null"/> or empty.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void Open(string filePath, EDFileType fileType, int signals)
        {
            // Checked first so a disposed writer throws ObjectDisposedException rather than
            // reaching the native library.
            ThrowIfDisposed();

            // Rejected here because the native open would otherwise receive a null or empty path.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException(nameof(filePath));
            }
            // Reopening closes the current file first, which flushes its data; if that close
            // fails, the exception leaves the old file marked open and the new one unopened.
            if (isOpened_)
            {
                Close();
            }

            // A non-negative result is the new handle and a negative one is an error code, which
            // is why the status is stored as the handle below.
            int status = edfopen_file_writeonly(filePath, (int)fileType, signals);
            // The negative status is cast to NativeErrorCode so the exception message carries the
            // enum name as well as the number.
            ExceptionHelper.ThrowIfNegative(status, nameof(edfopen_file_writeonly), $"{((NativeErrorCode)status)}");

            // Assigned only after the status check has passed, so a failed open never overwrites
            // handle_ with an error code.
            handle_ = status;
            // Recorded after the open succeeds, because the native library may reject the signal
            // count (1 - 512) and CheckSignal must never trust a rejected value.
            signals_ = signals;

            // Set last so the writer counts as opened only once handle_ and signals_ both hold
            // valid values.
            isOpened_ = true;
        }

        /// <summary>
        /// Opens the file with an extension based on <see cref="EDFileType"/> passed in parameters
        /// located at the specified path with specified parameters.
        /// </summary>
        /// <param name="filePath">The path to the file to be opened.</param>
        /// <param name="fileType">The type of the file to be opened.</param>
        /// <param name="signals">The number of signals to be added to the file. This number must be between 1 and 512.</param>
        /// <param name="sampleFrequency">The sample frequency of all the signals specified.</param>
        /// <param name="physicalMaximumMinimum">The physical maximum and minimum that will be specified for all the signals specified.</param>
        /// <param name="physicalDimension">The physical dimension that will be set for all the signals specified.</param>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void Open(string filePath, EDFileType fileType, int signals, int sampleFrequency, double physicalMaximumMinimum, string physicalDimension)
        {
            ThrowIfDisposed();

            // Same rule as the other Open: any file already open is closed and flushed before the
            // new one is opened.
            if (isOpened_)
            {
                Close();
            }

            // The native call also applies the frequency, physical range and dimension to every
            // signal, so no per-signal setter calls are needed afterwards.
            int status = edfopen_file_writeonly_with_params(filePath, (int)fileType, signals, sampleFrequency, physicalMaximumMinimum, physicalDimension);
            // A negative status means failure and is reported by its NativeErrorCode name, exactly
            // as in the other Open.
            ExceptionHelper.ThrowIfNegative(status, nameof(edfopen_file_writeonly_with_params), $"{((NativeErrorCode)status)}");

            // Only a non-negative status can reach this point, so handle_ always holds a real
            // handle.
            handle_ = status;
            signals_ = signals;

            isOpened_ = true;
        }

        /// <summary>
        /// Closes the opened EDF file and flushes all buffered data to the disk.
        /// </summary>
        public void Close()
        {
            // Calling this while nothing is open does nothing, so Close can be called repeatedly
            // and is also used by dispose.
            if (isOpened_)
            {
                // If the native close fails this throws before the fields are reset, so the writer
                // still counts as open.
                ExceptionHelper.ThrowIfNotEqual(edfclose_file(handle_), 0, nameof(edfclose_file));

                // Cleared so that a stale handle can't be passed to native calls after the file is
                // closed.
                handle_ = -1;
                isOpened_ = false;
            }
        }

        /// <summary>
        /// Sets the samplefrequency of a signal.
        /// </summary>
        /// <param name="signal">The index of the signal (zero based).</param>
        /// <param name="sampleFrequency">The sample frequency.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="signal"/> is not within valid range.</exception>
        public void SetSampleFrequency(int signal, int sampleFrequency)
        {
            ThrowIfDisposed();

            CheckIfOpened();
            // Checked here so an out-of-range index raises ArgumentOutOfRangeException instead of
            // a native error code.
            CheckSignal(signal);

            // The native setters return 0 on success; any other value becomes an EDFException.
            ExceptionHelper.ThrowIfNotEqual(edf_set_samplefrequency(handle_, signal, sampleFrequency), 0, nameof(edf_set_samplefrequency));
        }

        /// <summary>
        /// Sets the physical maximum of a signal.
        /// </summary>
        /// <param name="signal">The index of the signal (zero based).</param>
        /// <param name="maximum">The physical maximum.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="signal"/> is not within valid range.</exception>
        public void SetPhysicalMaximum(int signal, double maximum)
        {
            ThrowIfDisposed();

            CheckIfOpened();
            CheckSignal(signal);

            ExceptionHelper.ThrowIfNotEqual(edf_set_physical_maximum(handle_, signal, maximum), 0, nameof(edf_set_physical_maximum));
        }

        /// <summary>
        /// Sets the physical minimum of a signal.
        /// </summary>
        /// <param name="signal">The index of the signal (zero based).</param>
        /// <param name="minimum">The physical minimum.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="signal"/> is not within valid range.</exception>
        public void SetPhysicalMinimum(int signal, double minimum)
        {
            ThrowIfDisposed();

            CheckIfOpened();
            CheckSignal(signal);

            ExceptionHelper.ThrowIfNotEqual(edf_set_physical_minimum(handle_, signal, minimum), 0, nameof(edf_set_physical_minimum));
        }

        /// <summary>
        /// Sets the digital maximum of a signal.
        /// </summary>
        /// <param name="signal">The index of the signal(zero based).</param>
        /// <param name="maximum">The digital maximum.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="signal"/> is not within valid range.</exception>
        public void SetDigitalMaximum(int signal, int maximum)
        {
            ThrowIfDisposed();

            CheckIfOpened();
            CheckSignal(signal);

            ExceptionHelper.ThrowIfNotEqual(edf_set_digital_maximum(handle_, signal, maximum), 0, nameof(edf_set_digital_maximum));
        }

        /// <summary>
        /// Sets the digital minimum of a signal.
        /// </summary>
        /// <param name="signal">The index of the signal (zero based).</param>
        /// <param name="minimum">The digital minimum.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="signal"/> is not within valid range.</exception>
        public void SetDigitalMinimum(int signal, int minimum)
        {
            ThrowIfDisposed();

            CheckIfOpened();
            CheckSignal(signal);

            ExceptionHelper.ThrowIfNotEqual(edf_set_digital_minimum(handle_, signal, minimum), 0, nameof(edf_set_digital_minimum));
        }

        /// <summary>
        /// Sets the label (name) of a signal.
        /// </summary>
        /// <param name="signal">The index of the signal (zero based).</param>
        /// <param name="label">The label (e.g. FpU7-Fpz5, Starttime).</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="signal"/> is not within valid range.</exception>
        public unsafe void SetLabel(int signal, string label)
        {
            // The shared helper performs the disposed, opened and signal checks, then passes a
            // terminated ASCII copy of the label.
            SetSignalAsciiProperty(edf_set_label, signal, label, nameof(edf_set_label));
        }

        /// <summary>
        /// Sets the prefiltering description of a signal.
        /// </summary>
        /// <param name="signal">The index of the signal (zero based).</param>
        /// <param name="prefilter">The prefilter.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="signal"/> is not within valid range.</exception>
        public unsafe void SetPrefiltering(int signal, string prefilter)
        {
            SetSignalAsciiProperty(edf_set_prefilter, signal, prefilter, nameof(edf_set_prefilter));
        }

        /// <summary>
        /// Sets the (tranducer) type of electrode a signal originated from.
        /// </summary>
        /// <param name="signal">The index of the signal (zero based).</param>
        /// <param name="transducer">The transducer type of the signal (e.g. AgAgCl cup electrodes.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="signal"/> is not within valid range.</exception>
        public unsafe void SetTransducer(int signal, string transducer)
        {
            SetSignalAsciiProperty(edf_set_transducer, signal, transducer, nameof(edf_set_transducer));
        }

        /// <summary>
        /// Sets the physical dimension of a signal.
        /// </summary>
        /// <param name="signal">The index of the signal (zero based).</param>
        /// <param name="dimension">The physical dimension (uV, BPM, degreeC, etc).</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="signal"/> is not within valid range.</exception>
        public unsafe void SetPhysicalDimension(int signal, string dimension)
        {
            SetSignalAsciiProperty(edf_set_physical_dimension, signal, dimension, nameof(edf_set_physical_dimension));
        }

        /// <summary>
        /// Sets the startdate and starttime.
        /// </summary>
        /// <param name="dateTime">Date and time at the start of the recording.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void SetStartDateTime(DateTime dateTime)
        {
            // DateTime carries milliseconds, so this uses the seven-argument overload, which also
            // sets the subsecond part of the start time.
            SetStartDateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond);
        }

        /// <summary>
        /// Sets the startdate and starttime.
        /// </summary>
        /// <param name="year">The year of the startdate.</param>
        /// <param name="month">The month of the startdate (1 - 12).</param>
        /// <param name="day">The day of the startdate.</param>
        /// <param name="hour">The hour of the starttime.</param>
        /// <param name="minute">The minute of the starttime.</param>
        /// <param name="second">The second of the starttime.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void SetStartDateTime(int year, int month, int day, int hour, int minute, int second)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            ExceptionHelper.ThrowIfNotEqual(edf_set_startdatetime(handle_, year, month, day, hour, minute, second), 0, nameof(edf_set_startdatetime));
        }

        /// <summary>
        /// Sets the startdate and starttime with milliseconds.
        /// </summary>
        /// <param name="year">The year of the startdate.</param>
        /// <param name="month">The month of the startdate (1 - 12).</param>
        /// <param name="day">The day of the startdate.</param>
        /// <param name="hour">The hour of the starttime.</param>
        /// <param name="minute">The minute of the starttime.</param>
        /// <param name="second">The second of the starttime.</param>
        /// <param name="milliseconds">The milliseconds of the starttime.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void SetStartDateTime(int year, int month, int day, int hour, int minute, int second, int milliseconds)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            // Checked before either native call, so a bad value leaves the stored start time
            // untouched.
            if (milliseconds < 0 || milliseconds > 999)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds));
            }

            // The whole seconds are set first and the subsecond part second; if the second call
            // fails, the date and time set here stay in place.
            ExceptionHelper.ThrowIfNotEqual(edf_set_startdatetime(handle_, year, month, day, hour, minute, second), 0, nameof(edf_set_startdatetime));
            // Converts milliseconds to units of 0.0000001 s; for example 250 ms gives 250 *
            // 1000000 / 100 = 2500000. The largest value, 999, gives 9990000 and so fits in an
            // int.
            ExceptionHelper.ThrowIfNotEqual(edf_set_subsecond_starttime(handle_, milliseconds * 1000000 / 100), 0, nameof(edf_set_subsecond_starttime));
        }

        /// <summary>
        /// Adds <see langword="0.0000001"/> seconds multiplied by the value of <paramref name="subsecond"/> to the starttime set by <see cref="SetStartDateTime(int, int, int, int, int, int)"/>.
        /// </summary>
        /// <param name="subsecond">The number of 0.0000001 seconds to add to the starttime set by <see cref="SetStartDateTime(int, int, int, int, int, int)"/>.
        /// It must be in range between 0 and 9999999 instead of 99999999.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void SetStartDateTimeSubsecond(int subsecond)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            // The native subsecond field is limited to 0 - 9999999, which is exactly one second
            // minus one unit.
            if (subsecond < 0 || subsecond > 9999999)
            {
                throw new ArgumentOutOfRangeException(nameof(subsecond));
            }

            ExceptionHelper.ThrowIfNotEqual(edf_set_subsecond_starttime(handle_, subsecond), 0, nameof(edf_set_subsecond_starttime));
        }

        /// <summary>
        /// Adds <see langword="0.001"/> seconds multiplied by the value of <paramref name="milliseconds"/> to the starttime set by <see cref="SetStartDateTime(int, int, int, int, int, int)"/>.
        /// </summary>
        /// <param name="milliseconds">The number of 0.001 seconds to add to the starttime set by <see cref="SetStartDateTime(int, int, int, int, int, int)"/>.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void SetStartDateTimeSubsecondInMilliseconds(int milliseconds)
        {
            // Validated here and not only in the callee, because the scaled value for 1000 ms
            // (10000000) would surface as an error about subsecond rather than milliseconds.
            if (milliseconds < 0 || milliseconds > 999)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds));
            }

            // Same conversion as the seven-argument SetStartDateTime: 1 ms = 10000 units of
            // 0.0000001 s.
            SetStartDateTimeSubsecond(milliseconds * 1000000 / 100);
        }

        /// <summary>
        /// Sets the name of the patient.
        /// </summary>
        /// <param name="name">The name of the patient.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public unsafe void SetPatientName(string name)
        {
            // Only -1 counts as failure for the string setters, because StringHelper checks with
            // ThrowIfEqual and not with ThrowIfNotEqual.
            SetAsciiProperty(edf_set_patientname, name, nameof(edf_set_patientname));
        }

        /// <summary>
        /// Sets the patientcode.
        /// </summary>
        /// <param name="code">The code of the patient.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public unsafe void SetPatientCode(string code)
        {
            SetAsciiProperty(edf_set_patientcode, code, nameof(edf_set_patientcode));
        }

        /// <summary>
        /// Sets the sex of the patient.
        /// </summary>
        /// <param name="sex">The sex of the patient.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void SetSex(Sex sex)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            // Female maps to 0 and Male to 1 through the enum's default values.
            ExceptionHelper.ThrowIfNotEqual(edf_set_sex(handle_, (int)sex), 0, nameof(edf_set_sex));
        }

        /// <summary>
        /// Sets the birthdate of the patient.
        /// </summary>
        /// <param name="dob">The date of birth of the patient.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void SetBirthDate(DateTime dob)
        {
            SetBirthDate(dob.Year, dob.Month, dob.Day);
        }

        /// <summary>
        /// Sets the birthdate of the patient.
        /// </summary>
        /// <param name="year">The year of birth of the patient.</param>
        /// <param name="month">The month of birth of the patient.</param>
        /// <param name="day">The day of birth of the patient.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void SetBirthDate(int year, int month, int day)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            ExceptionHelper.ThrowIfNotEqual(edf_set_birthdate(handle_, year, month, day), 0, nameof(edf_set_birthdate));
        }

        /// <summary>
        /// Sets the free text of the patient.
        /// </summary>
        /// <param name="additional">The free text of the patient.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public unsafe void SetPatientAdditional(string additional)
        {
            SetAsciiProperty(edf_set_patient_additional, additional, nameof(edf_set_patient_additional));
        }

        /// <summary>
        /// Sets the hospital administration code of the investigation.
        /// </summary>
        /// <param name="code">The hospital administration code of the investigation.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public unsafe void SetAdminCode(string code)
        {
            SetAsciiProperty(edf_set_admincode, code, nameof(edf_set_admincode));
        }

        /// <summary>
        /// Sets the name of the technician of the investigation.
        /// </summary>
        /// <param name="technician">The name of the technician of the investigation.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public unsafe void SetTechnician(string technician)
        {
            SetAsciiProperty(edf_set_technician, technician, nameof(edf_set_technician));
        }

        /// <summary>
        /// Sets the devices used to record the investigation.
        /// </summary>
        /// <param name="equipment">The device name used to record the investigation.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public unsafe void SetEquipment(string equipment)
        {
            SetAsciiProperty(edf_set_equipment, equipment, nameof(edf_set_equipment));
        }

        /// <summary>
        /// Sets the free text of the investigation.
        /// </summary>
        /// <param name="additional">The free text of the investigation.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public unsafe void SetRecordingAdditional(string additional)
        {
            SetAsciiProperty(edf_set_recording_additional, additional, nameof(edf_set_recording_additional));
        }

        /// <summary>
        /// Writes physical signal values to the file, <paramref name="buffer"/> must contain a value
        /// of all the added signals.
        /// </summary>
        /// <param name="buffer">The buffer containing the values to write to the file.</param>
        /// <example>
        /// Example of how values are added to <see cref="EDFWriter"/> in 10 seconds:
        ///
        /// <para>
        /// 1. Signal 1 - 256Hz<br />
        /// 2. Signal 2 - 512Hz<br />
        /// 3. Signal 3 - 256Hz
        /// </para>
        ///
        /// <code>
        /// for (int i = 0; i != 10; i++)
        /// {
        ///     int index = 0;
        ///
        ///     // Add 256 points to Signal 1.
        ///
        ///     for (int j = 0; j != 256; j++)
        ///     {
        ///         buffer[index++] = your physical value here;
        ///     }
        ///
        ///     // Add 512 points to Signal 2.
        ///
        ///     for (int j = 0; j != 512; j++)
        ///     {
        ///         buffer[index++] = your physical value here;
        ///     }
        ///
        ///     // Add 256 points to Signal 3.
        ///
        ///     for (int j = 0; j != 256; j++)
        ///     {
        ///         buffer[index++] = your physical value here;
        ///     }
        ///
        ///     // writer is an instance of EDFWriter.
        ///
        ///     writer.WritePhysicalSamples(buffer);
        /// }
        /// </code>
        /// </example>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void WritePhysicalSamples(double[] buffer)
        {
            // A null buffer throws NullReferenceException here, before ValidateArray can raise
            // ArgumentNullException.
            WritePhysicalSamples(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes physical signal values to the file, <paramref name="buffer"/> must contain a value
        /// of all the added signals.
        /// </summary>
        /// <param name="buffer">The buffer containing the values to write to the file.</param>
        /// <param name="offset">The number of physical values to be skipped in <paramref name="buffer"/>.</param>
        /// <param name="count">The number of physical values to be written.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> or <paramref name="count"/> is not within valid range.</exception>
        /// <example>
        /// Example of how values are added to <see cref="EDFWriter"/> in 10 seconds:
        ///
        /// <para>
        /// 1. Signal 1 - 256Hz<br />
        /// 2. Signal 2 - 512Hz<br />
        /// 3. Signal 3 - 256Hz
        /// </para>
        ///
        /// <code>
        /// for (int i = 0; i != 10; i++)
        /// {
        ///     int index = 0;
        ///
        ///     // Add 256 points to Signal 1.
        ///
        ///     for (int j = 0; j != 256; j++)
        ///     {
        ///         buffer[index++] = your physical value here;
        ///     }
        ///
        ///     // Add 512 points to Signal 2.
        ///
        ///     for (int j = 0; j != 512; j++)
        ///     {
        ///         buffer[index++] = your physical value here;
        ///     }
        ///
        ///     // Add 256 points to Signal 3.
        ///
        ///     for (int j = 0; j != 256; j++)
        ///     {
        ///         buffer[index++] = your physical value here;
        ///     }
        ///
        ///     // writer is an instance of EDFWriter.
        ///
        ///     writer.WritePhysicalSamples(buffer, 0, index);
        /// }
        /// </code>
        /// </example>
        public unsafe void WritePhysicalSamples(double[] buffer, int offset, int count)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            // ValidateArray rejects a count of zero, so an empty array always throws
            // ArgumentOutOfRangeException.
            ArrayHelper.ValidateArray(buffer, offset, count);

            int status = 0;

            // The whole array is passed directly; only a slice needs to be pinned so that a
            // pointer into the middle can be handed over.
            if (offset == 0 && count == buffer.Length)
            {
                // The native call reads one sample per signal slot for the whole record, so count
                // must cover all of it; count itself is not passed on.
                status = edfwrite_physical_samples(handle_, buffer);
            }
            else
            {
                // Pinning stops the garbage collector from moving the array while the native code
                // reads through the pointer.
                fixed (double* ptr = buffer)
                {
                    // Pointer arithmetic steps in elements of double, so offset 3 starts at
                    // buffer[3].
                    status = edfwrite_physical_samples(handle_, ptr + offset);
                }
            }

            ExceptionHelper.ThrowIfNotEqual(status, 0, nameof(edfwrite_physical_samples));
        }

        /// <summary>
        /// Writes one block covering every signal in a datarecord; the only local checks are
        /// non-null and non-empty, and the length has to be right for the native call.
        /// </summary>
        public void WritePhysicalSamplesBlock(double[] buffer)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // An empty array is rejected here so that native code is never given a zero-length
            // buffer.
            if (buffer.Length == 0)
            {
                throw new ArgumentException(nameof(buffer));
            }

            ExceptionHelper.ThrowIfNotEqual(edf_blockwrite_physical_samples(handle_, buffer), 0, nameof(edf_blockwrite_physical_samples));
        }

        /// <summary>
        /// Writes digital signal values to the file, <paramref name="buffer"/> must contain a value
        /// of all the added signals.
        /// </summary>
        /// <param name="buffer">The buffer containing the values to write to the file.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void WriteDigitalSamples(short[] buffer)
        {
            // Like the double overload, a null buffer throws NullReferenceException here, when
            // buffer.Length is read.
            WriteDigitalSamples(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes digital signal values to the file, <paramref name="buffer"/> must contain a value
        /// of all the added signals.
        /// </summary>
        /// <param name="buffer">The buffer containing the values to write to the file.</param>
        /// <param name="offset">The number of digital values to be skipped in <paramref name="buffer"/>.</param>
        /// <param name="count">The number of digital values to be written.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> or <paramref name="count"/> is not within valid range.</exception>
        public unsafe void WriteDigitalSamples(short[] buffer, int offset, int count)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            ArrayHelper.ValidateArray(buffer, offset, count);

            int status = 0;

            // The whole array is passed directly, and only a slice is pinned so that its offset
            // pointer can be handed over.
            if (offset == 0 && count == buffer.Length)
            {
                status = edfwrite_digital_short_samples(handle_, buffer);
            }
            else
            {
                fixed (short* ptr = buffer)
                {
                    // The offset counts short elements, not bytes.
                    status = edfwrite_digital_short_samples(handle_, ptr + offset);
                }
            }

            ExceptionHelper.ThrowIfNotEqual(status, 0, nameof(edfwrite_digital_short_samples));
        }

        /// <summary>
        /// Writes digital signal values to the file, <paramref name="buffer"/> must contain a value
        /// of all the added signals.
        /// </summary>
        /// <param name="buffer">The buffer containing the values to write to the file.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        public void WriteDigitalSamples(int[] buffer)
        {
            WriteDigitalSamples(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes digital signal values to the file, <paramref name="buffer"/> must contain a value
        /// of all the added signals.
        /// </summary>
        /// <param name="buffer">The buffer containing the values to write to the file.</param>
        /// <param name="offset">The number of digital values to be skipped in <paramref name="buffer"/>.</param>
        /// <param name="count">The number of digital values to be written.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> or <paramref name="count"/> is not within valid range.</exception>
        public unsafe void WriteDigitalSamples(int[] buffer, int offset, int count)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            ArrayHelper.ValidateArray(buffer, offset, count);

            int status = 0;

            // The whole array is passed directly, and only a slice is pinned so that its offset
            // pointer can be handed over.
            if (offset == 0 && count == buffer.Length)
            {
                status = edfwrite_digital_samples(handle_, buffer);
            }
            else
            {
                fixed (int* ptr = buffer)
                {
                    // The offset counts int elements, not bytes.
                    status = edfwrite_digital_samples(handle_, ptr + offset);
                }
            }

            ExceptionHelper.ThrowIfNotEqual(status, 0, nameof(edfwrite_digital_samples));
        }

        /// <summary>
        /// Writes (digital) 3-byte (24-bit) signal values to the file, <paramref name="buffer"/> must
        /// contain a value of all the added signals.
        /// </summary>
        /// <param name="buffer">The buffer containing the values to write to the file.</param>
        /// <remarks>
        /// This method allows the 3 bytes to be used as digital values in BDF/BDF+ files. This method
        /// only works with BDF and BDF+ file type.
        /// </remarks>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is <see langword="null"/>.</exception>
        public void WriteDigital3ByteSamplesBlock(IntPtr buffer)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            // Only a null pointer can be checked here; the caller has to keep the memory valid and
            // large enough for a full block.
            if (buffer == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            ExceptionHelper.ThrowIfNotEqual(edf_blockwrite_digital_3byte_samples(handle_, buffer), 0, nameof(edf_blockwrite_digital_3byte_samples));
        }

        /// <summary>
        /// Writes (digital) 3-byte (24-bit) signal values to the file, <paramref name="buffer"/> must
        /// contain a value of all the added signals.
        /// </summary>
        /// <param name="buffer">The buffer containing the values to write to the file.</param>
        /// <remarks>
        /// This method allows the 3 bytes to be used as digital values in BDF/BDF+ files. This method
        /// only works with BDF and BDF+ file type.
        /// </remarks>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException"><paramref name="buffer"/> does not contain any values.</exception>
        public void WriteDigital3ByteSamplesBlock(byte[] buffer)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // Each sample takes exactly 3 bytes, so a length such as 7 can't hold whole samples
            // and is rejected.
            if (buffer.Length == 0 || (buffer.Length % 3) != 0)
            {
                throw new ArgumentException(nameof(buffer));
            }

            ExceptionHelper.ThrowIfNotEqual(edf_blockwrite_digital_3byte_samples(handle_, buffer), 0, nameof(edf_blockwrite_digital_3byte_samples));
        }

        /// <summary>
        /// Writes digital signal values to the file, <paramref name="buffer"/> must contain a value
        /// of all the added signals.
        /// </summary>
        /// <param name="buffer">The buffer containing the values to write to the file.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException"><paramref name="buffer"/> does not contain any values.</exception>
        public void WriteDigitalSamplesBlock(short[] buffer)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // An empty array is rejected so that native code is never given a zero-length buffer.
            if (buffer.Length == 0)
            {
                throw new ArgumentException(nameof(buffer));
            }

            ExceptionHelper.ThrowIfNotEqual(edf_blockwrite_digital_short_samples(handle_, buffer), 0, nameof(edf_blockwrite_digital_short_samples));
        }

        /// <summary>
        /// Writes digital signal values to the file, <paramref name="buffer"/> must contain a value
        /// of all the added signals.
        /// </summary>
        /// <param name="buffer">The buffer containing the values to write to the file.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException"><paramref name="buffer"/> does not contain any values.</exception>
        public void WriteDigitalSamplesBlock(int[] buffer)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // An empty array is rejected so that native code is never given a zero-length buffer.
            if (buffer.Length == 0)
            {
                throw new ArgumentException(nameof(buffer));
            }

            ExceptionHelper.ThrowIfNotEqual(edf_blockwrite_digital_samples(handle_, buffer), 0, nameof(edf_blockwrite_digital_samples));
        }

        /// <summary>
        /// Writes an annotation in UTF-8 encoding to the file.
        /// </summary>
        /// <param name="annotation">The description associated with an onset and duration.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="annotation"/> is <see langword="null"/>.</exception>
        /// <remarks>Times below 1 second can only be written to EDF+ and BDF+ files.</remarks>
        public void WriteAnnotationUTF8(EDFAnnotation annotation)
        {
            // Checked before the disposed check, so a null annotation on a disposed writer raises
            // ArgumentNullException.
            if (annotation == null)
            {
                throw new ArgumentNullException(nameof(annotation));
            }

            WriteAnnotationUTF8(annotation.Annotation, annotation.OnsetInMicroseconds, annotation.DurationInMicroseconds);
        }

        /// <summary>
        /// Writes an annotation in UTF-8 encoding to the file.
        /// </summary>
        /// <param name="description">The description associated with an onset and duration.</param>
        /// <param name="onsetInMicroseconds">An onset in microseconds with reference to the start of the recording when the annotation occurred.
        /// The onset should be positive and not NaN, Infinity or -Infinity.</param>
        /// <param name="durationInMicroseconds">A duration in microseconds of how long the event lasted, or to give any other time relationship with
        /// the onset. The duration should be positive and not NaN, Infinity or -Infinity. If there is no duration specified,
        /// a value below 0 can be passed instead.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="description"/> is <see langword="null"/>.</exception>
        /// <remarks>Times below 1 second can only be written to EDF+ and BDF+ files.</remarks>
        public unsafe void WriteAnnotationUTF8(string description, long onsetInMicroseconds, long durationInMicroseconds = -1)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            // The description is encoded to a zero-terminated UTF-8 byte array and pinned only for
            // the duration of the native call.
            fixed (byte* bytes = StringHelper.StringToUtf8CStr(description))
            {
                // Onset and duration are passed in microseconds; a negative duration is allowed
                // and means none is given.
                ExceptionHelper.ThrowIfNotEqual(edfwrite_annotation_utf8_hr(handle_, onsetInMicroseconds, durationInMicroseconds, (sbyte*)bytes), 0, nameof(edfwrite_annotation_utf8_hr));
            }
        }

        /// <summary>
        /// Writes an annotation in ISO-8859-1 encoding to the file.
        /// </summary>
        /// <param name="annotation">The description associated with an onset and duration.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="annotation"/> is <see langword="null"/>.</exception>
        /// <remarks>Times below 1 second can only be written to EDF+ and BDF+ files.</remarks>
        public void WriteAnnotationLatin1(EDFAnnotation annotation)
        {
            if (annotation == null)
            {
                throw new ArgumentNullException(nameof(annotation));
            }

            WriteAnnotationLatin1(annotation.Annotation, annotation.OnsetInMicroseconds, annotation.DurationInMicroseconds);
        }

        /// <summary>
        /// Writes an annotation in ISO-8859-1 encoding to the file.
        /// </summary>
        /// <param name="description">The description associated with an onset and duration.</param>
        /// <param name="onsetInMicroseconds">An onset in microseconds with reference to the start of the recording when the annotation occurred.
        /// The onset should be positive and not NaN, Infinity or -Infinity.</param>
        /// <param name="durationInMicroseconds">A duration in microseconds of how long the event lasted, or to give any other time relationship with
        /// the onset. The duration should be positive and not NaN, Infinity or -Infinity. If there is no duration specified,
        /// a value below 0 can be passed instead.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="description"/> is <see langword="null"/>.</exception>
        /// <remarks>Times below 1 second can only be written to EDF+ and BDF+ files.</remarks>
        public unsafe void WriteAnnotationLatin1(string description, long onsetInMicroseconds, long durationInMicroseconds)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            // Characters outside ISO-8859-1 are replaced by the encoder's fallback, so they can't
            // appear in the written annotation.
            fixed (byte* bytes = StringHelper.StringToLatin1CStr(description))
            {
                ExceptionHelper.ThrowIfNotEqual(edfwrite_annotation_latin1_hr(handle_, onsetInMicroseconds, durationInMicroseconds, (sbyte*)bytes), 0, nameof(edfwrite_annotation_latin1_hr));
            }
        }

        /// <summary>
        /// Sets the file datarecord duration time (1 - 60 seconds)
        /// </summary>
        /// <param name="duration">The duration of datarecords in seconds.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="duration"/> is not within valid range.</exception>
        public void SetDataRecordDurationInSeconds(int duration)
        {
            // Checked here because the 10-microsecond overload would report an out-of-range value
            // under the scaled number instead.
            if (duration < 1 || duration > 60)
            {
                throw new ArgumentOutOfRangeException(nameof(duration));
            }

            // Converts seconds to 10-microsecond units; for example 1 s gives 100000 and 60 s
            // gives 6000000, the upper limit.
            SetDataRecordDurationIn10Microseconds(duration * 1000 * 1000 / 10);
        }

        /// <summary>
        /// Sets the file datarecord duration time (0.001 - 60 seconds).
        /// </summary>
        /// <param name="duration">The duration of datarecords in seconds.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="duration"/> is not within valid range.</exception>
        public void SetDataRecordDurationInSeconds(double duration)
        {
            // Convert.ToInt32 rounds to the nearest whole millisecond with ties to even, so 0.0015
            // s becomes 2 ms; out-of-range values are caught by the millisecond overload.
            SetDataRecordDurationInMilliseconds(Convert.ToInt32(duration * 1000));
        }

        /// <summary>
        /// Sets the file datarecord duration time (1 - 60000 milliseconds).
        /// </summary>
        /// <param name="duration">The duration of datarecords in milliseconds.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="duration"/> is not within valid range.</exception>
        public void SetDataRecordDurationInMilliseconds(int duration)
        {
            if (duration < 1 || duration > 60000)
            {
                throw new ArgumentOutOfRangeException(nameof(duration));
            }

            // Converts to 10-microsecond units; for example 1 ms gives 100 and 60000 ms gives
            // 6000000.
            SetDataRecordDurationIn10Microseconds(duration * 1000 / 10);
        }

        /// <summary>
        /// Sets the file datarecord duration time (100 - 6000000 10-microseconds).
        /// </summary>
        /// <param name="duration">The duration of datarecords in 10-microseconds.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="duration"/> is not within valid range.</exception>
        public void SetDataRecordDurationIn10Microseconds(int duration)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            // Allowed range is 100 - 6000000 units, which is 1 ms to 60 s.
            if (duration < 10 * 10 || duration > 6000000)
            {
                throw new ArgumentOutOfRangeException(nameof(duration));
            }

            ExceptionHelper.ThrowIfNotEqual(edf_set_datarecord_duration(handle_, duration), 0, nameof(edf_set_datarecord_duration));
        }

        /// <summary>
        /// Sets the file datarecord duration time (1 - 9999 microseconds).
        /// </summary>
        /// <param name="duration">The duration of datarecords in microseconds.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="duration"/> is not within valid range.</exception>
        public void SetDataRecordDurationInMicroseconds(int duration)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            // Covers durations below 10 ms and uses a separate native setter with microsecond
            // resolution.
            if (duration < 1 || duration > 9999)
            {
                throw new ArgumentOutOfRangeException(nameof(duration));
            }

            ExceptionHelper.ThrowIfNotEqual(edf_set_micro_datarecord_duration(handle_, duration), 0, nameof(edf_set_micro_datarecord_duration));
        }

        /// <summary>
        /// Sets the number of annotation signals. The default value is 1.
        /// </summary>
        /// <param name="signals">The number of annotation signals (1 - 64).</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="signals"/> is not within valid range.</exception>
        public void SetAnnotationSignalsCount(int signals)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            // The range 1 - 64 is enforced locally before the native call.
            if (signals < 1 || signals > 64)
            {
                throw new ArgumentOutOfRangeException(nameof(signals));
            }

            ExceptionHelper.ThrowIfNotEqual(edf_set_number_of_annotation_signals(handle_, signals), 0, nameof(edf_set_number_of_annotation_signals));
        }

        /// <summary>
        /// Sets the position of the annotation signal within the datarecord (sample index).
        /// </summary>
        /// <param name="position">The position of the annotation signal: start, middle or end of the signals.</param>
        /// <exception cref="ObjectDisposedException">The <see cref="EDFWriter"/> object is disposed.</exception>
        /// <exception cref="EDFException">An EDF related error occurred.</exception>
        /// <remarks>
        /// This function is required if you added multiple annotation signals using <see cref="SetAnnotationSignalsCount(int)"/>.
        /// </remarks>
        public void SetAnnotationSignalPosition(EDFAnnotationSignalPosition position)
        {
            ThrowIfDisposed();

            CheckIfOpened();

            ExceptionHelper.ThrowIfNotEqual(edf_set_annot_chan_idx_pos(handle_, (int)position), 0, nameof(edf_set_annot_chan_idx_pos));
        }

        /// <inheritdoc/>
        protected override void DisposeUnmanaged()
        {
            // Disposing closes and flushes the file, and a close failure is still thrown from
            // here.
            Close();
        }

        private void CheckIfOpened()
        {
            if (!isOpened_)
            {
                throw new EDFException("File not opened yet.");
            }
        }

        private void CheckSignal(int signal)
        {
            // The range is 0 to signals_ - 1, with signals_ taken from the last successful open.
            if (signal < 0 || signal >= signals_)
            {
                throw new ArgumentOutOfRangeException(nameof(signal));
            }
        }

        /// <summary>
        /// Shared path for the per-file string setters; the string is sent as zero-terminated
        /// ASCII.
        /// </summary>
        private void SetAsciiProperty(SetAsciiPropertyDelegate writeAscii, string str, string function)
        {
            ThrowIfDisposed();

            CheckIfOpened();
            StringHelper.SetAsciiProperty(writeAscii, handle_, str, function);
        }

        /// <summary>
        /// Shared path for the per-signal string setters; it checks the signal index before
        /// converting the string.
        /// </summary>
        private void SetSignalAsciiProperty(SetSignalAsciiPropertyDelegate writeAscii, int signal, string str, string function)
        {
            ThrowIfDisposed();

            CheckIfOpened();
            CheckSignal(signal);

            StringHelper.SetSignalAsciiProperty(writeAscii, handle_, signal, str, function);
        }
    }
}
