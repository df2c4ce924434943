using System;
using System.Runtime.InteropServices;

namespace SharpEDFlib.Interop;

public static class EDF
{
    /// <summary>
    /// Time unit for annotation onset and duration: ticks per second, so one tick is 100 ns.
    /// Example: an onset of 2.5 s is passed as 25000000.
    /// </summary>
    public const long EDFLIB_TIME_DIMENSION = (10000000L);
    /// <summary>
    /// Upper bound on the number of signals for open and write calls; a larger count leads to an
    /// error such as EDFLIB_NUMBER_OF_SIGNALS_INVALID or EDFLIB_TOO_MANY_SIGNALS.
    /// </summary>
    public const int EDFLIB_MAXSIGNALS = (640);
    /// <summary>
    /// Longest annotation text, in bytes, that the native library handles. Longer descriptions may
    /// be cut.
    /// </summary>
    public const int EDFLIB_MAX_ANNOTATION_LEN = (512);

/* for edfseek() */
    public const int EDFSEEK_SET = (0);
    /// <summary>
    /// Positions are counted in samples of the chosen signal, not in bytes.
    /// </summary>
    public const int EDFSEEK_CUR = (1);
    /// <summary>
    /// Relative to the end of the signal, as with fseek; offsets used with this mode are normally
    /// zero or negative.
    /// </summary>
    public const int EDFSEEK_END = (2);

    /// <summary>
    /// Values for edf_set_annot_chan_idx_pos; they choose where the annotation signal is placed
    /// among the data signals.
    /// </summary>
    public const int EDF_ANNOT_IDX_POS_END = (0);
    /// <summary>
    /// The annotation signal is placed in the middle of the signal list.
    /// </summary>
    public const int EDF_ANNOT_IDX_POS_MIDDLE = (1);
    /// <summary>
    /// The annotation signal is placed first, before the data signals.
    /// </summary>
    public const int EDF_ANNOT_IDX_POS_START = (2);

    /// <summary>
    /// File type codes for the writeonly open calls. The EDF types store 16-bit samples and the BDF
    /// types store 24-bit samples.
    /// </summary>
    public const int EDFLIB_FILETYPE_EDF = (0);
    /// <summary>
    /// EDF+ adds annotations and discontinuous records to EDF.
    /// </summary>
    public const int EDFLIB_FILETYPE_EDFPLUS = (1);
    /// <summary>
    /// BDF stores 24-bit samples.
    /// </summary>
    public const int EDFLIB_FILETYPE_BDF = (2);
    /// <summary>
    /// BDF+ is BDF with annotations.
    /// </summary>
    public const int EDFLIB_FILETYPE_BDFPLUS = (3);

/* the following defines are possible errors returned by edfopen_file_writeonly() and edfclose_file() */
    public const int EDFLIB_MALLOC_ERROR = (-1);
    /// <summary>
    /// The negative codes from -1 to -12 are returned by the open calls. Check the return value for
    /// a negative number before treating it as a handle.
    /// </summary>
    public const int EDFLIB_NO_SUCH_FILE_OR_DIRECTORY = (-2);
    /// <summary>
    /// The file is not a valid EDF or BDF file.
    /// </summary>
    public const int EDFLIB_FILE_CONTAINS_FORMAT_ERRORS = (-3);
    /// <summary>
    /// The native library has reached its limit of open files; close a handle before opening
    /// another.
    /// </summary>
    public const int EDFLIB_MAXFILES_REACHED = (-4);
    /// <summary>
    /// Reading the file failed.
    /// </summary>
    public const int EDFLIB_FILE_READ_ERROR = (-5);
    /// <summary>
    /// The same path is already open in this process; edflib_is_file_used can check this
    /// beforehand.
    /// </summary>
    public const int EDFLIB_FILE_ALREADY_OPENED = (-6);
    /// <summary>
    /// The file type argument is not one of the EDFLIB_FILETYPE_* values.
    /// </summary>
    public const int EDFLIB_FILETYPE_ERROR = (-7);
    /// <summary>
    /// Writing the file failed.
    /// </summary>
    public const int EDFLIB_FILE_WRITE_ERROR = (-8);
    /// <summary>
    /// The signal count is zero or below, or higher than EDFLIB_MAXSIGNALS.
    /// </summary>
    public const int EDFLIB_NUMBER_OF_SIGNALS_INVALID = (-9);
    /// <summary>
    /// Returned when the file is discontinuous; readers of this wrapper cannot open such files.
    /// </summary>
    public const int EDFLIB_FILE_IS_DISCONTINUOUS = (-10);
    /// <summary>
    /// Returned when read_annotations is outside the range 0 to 2.
    /// </summary>
    public const int EDFLIB_INVALID_READ_ANNOTS_VALUE = (-11);
    /// <summary>
    /// Returned on an architecture error in the native library.
    /// </summary>
    public const int EDFLIB_ARCH_ERROR = (-12);

    /// <summary>
    /// Values for the read_annotations argument of edfopen_file_readonly.
    /// </summary>
    public const int EDFLIB_DO_NOT_READ_ANNOTATIONS = (0);
    /// <summary>
    /// Reads the regular annotations.
    /// </summary>
    public const int EDFLIB_READ_ANNOTATIONS = (1);
    /// <summary>
    /// Reads all annotations.
    /// </summary>
    public const int EDFLIB_READ_ALL_ANNOTATIONS = (2);

    /// <summary>
    /// Codes from -20 down to -26 report errors in the signal parameters set before writing starts,
    /// for example when digital minimum equals digital maximum.
    /// </summary>
    public const int EDFLIB_NO_SIGNALS = (-20);
    /// <summary>
    /// Returned when more than EDFLIB_MAXSIGNALS signals are requested.
    /// </summary>
    public const int EDFLIB_TOO_MANY_SIGNALS = (-21);
    /// <summary>
    /// Returned when a signal has no samples in a data record, for example because the sample
    /// frequency was never set.
    /// </summary>
    public const int EDFLIB_NO_SAMPLES_IN_RECORD = (-22);
    /// <summary>
    /// Digital minimum and digital maximum must differ, because the scale to physical units divides
    /// by their difference.
    /// </summary>
    public const int EDFLIB_DIGMIN_IS_DIGMAX = (-23);
    /// <summary>
    /// Digital maximum must be greater than digital minimum.
    /// </summary>
    public const int EDFLIB_DIGMAX_LOWER_THAN_DIGMIN = (-24);
    /// <summary>
    /// Physical minimum and physical maximum must differ for the same reason as the digital limits.
    /// </summary>
    public const int EDFLIB_PHYSMIN_IS_PHYSMAX = (-25);
    /// <summary>
    /// Returned when the total size of one data record, across all signals, is larger than the
    /// format allows.
    /// </summary>
    public const int EDFLIB_DATARECORD_SIZE_TOO_BIG = (-26);

/*
 * Use this function to open an existing file in readonly mode.
 * If read_annotations is 0 (zero) then do not read the annotations, this will safe some processing time.
 * If read_annotations is 1 then read the regular annotations.
 * If read_annotations is 2 then read all annotations.
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfopen_file_readonly(sbyte* path, Header* edfhdr, int read_annotations);

/*
 * Use this function to read samples from an opened file.
 * Edfsignal is the signal to be used and edfsignal < nr_of_edfsignals as opened in the header.
 * buf must be large enough for n samples (doubles).
 * Note that the index "edfsignal" is zero-based.
 * Return value is the number of samples read, or -1 on error.
*/

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfread_physical_samples(int handle, int edfsignal, int n, double* buf);

/*
 * Use this function to read samples from an opened file.
 * edfsignal is the signal to be used and edfsignal < nr_of_edfsignals as opened in the header.
 * buf must be large enough for n samples (ints).
 * The values are in the range [-32768 ; 32767] for EDF+ and [-8388608 ; 8388607] for BDF+.
 * Note that the index "edfsignal" is zero-based.
 * Return value is the number of samples read, or -1 on error.
*/

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfread_digital_samples(int handle, int edfsignal, int n, int* buf);

/*
 * Use this function to set the file pointer to a specific sample.
 * edfsignal is the signal to be used and edfsignal < nr_of_edfsignals as opened in the header.
 * offset indicates the location asked for
 * whence flag behaves like fseek() routine (EDFSEEK_SET, EDFSEEK_CUR, EDFSEEK_END)
 * returns the new position or -1 in case of an error
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern long edfseek(int handle, int edfsignal, long offset, int whence);

/*
 * Use this function to get the current file pointer position.
 * edfsignal is the signal to be used and edfsignal < nr_of_edfsignals as opened in the header.
 * returns the position, or -1 incase of error
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern long edftell(int handle, int edfsignal);

/*
 * Reset the file pointer to the start of the file, it has the same result as edfseek(handle, edfsignal, 0LL, EDFSEEK_SET)
 * edfsignal is the signal to be used, edfsignal < nr_of_edfsignals as opened in the header.
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edfrewind(int handle, int edfsignal);

/*
 * Use this function to get the annotations, the results are stored in a struct.
 * n is the number of the annotation that shall be retrieved and starts at 0.
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_get_annotation(int handle, int n, Annotation* annot);

/*
 * Closes the file and returns 0 if there are no errors.
*/

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edfclose_file(int handle);

    /// <summary>
    /// Returns the version of the loaded native library as an int, which lets callers check at run
    /// time which build was loaded.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edflib_version();

    /// <summary>
    /// Takes a null-terminated path as raw bytes. The caller keeps ownership of the buffer, which
    /// must stay pinned for the duration of the call.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edflib_is_file_used(sbyte* path);

    /// <summary>
    /// Count of files the native library currently holds open. It can be used with
    /// edflib_get_handle to enumerate handles.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edflib_get_number_of_open_files();

    /// <summary>
    /// file_number is an index into the library's table of open files, not a handle; the return
    /// value is the handle to pass to the other calls.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edflib_get_handle(int file_number);

    /// <summary>
    /// On success this returns a handle of zero or more. A negative result is one of the EDFLIB_*
    /// error codes declared above, such as EDFLIB_MAXFILES_REACHED.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfopen_file_writeonly(sbyte* path, int filetype, int number_of_signals);

    /// <summary>
    /// phys_max_min is used as both the physical maximum and, negated, the physical minimum for
    /// every signal, which sets a symmetric range. Example: 3000.0 gives the range -3000.0 to
    /// 3000.0.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfopen_file_writeonly_with_params(sbyte* path, int filetype, int number_of_signals, int samplefrequency, double phys_max_min, sbyte* phys_dim);

/* Set the sample frequency (in samples per second) */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_samplefrequency(int handle, int edfsignal, int samplefrequency);

/* Set the phys_max which is the maximum possible in the signal */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_physical_maximum(int handle, int edfsignal, double phys_max);

/* Set the phys_min  which is the minimum possible in the signal */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_physical_minimum(int handle, int edfsignal, double phys_min);

/* Set the digital maximum */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_digital_maximum(int handle, int edfsignal, int dig_max);

/* Set the digital minimum */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_digital_minimum(int handle, int edfsignal, int dig_min);

/* Set the label (name) of a signal (e.g. "FP1", "SaO2", etc.) */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_label(int handle, int edfsignal, sbyte* label);

/* Set the prefilter, (e.g. "HP:0.1Hz", "LP:75Hz N:50Hz") */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_prefilter(int handle, int edfsignal, sbyte* prefilter);

/* Set the transducer e.g. typeOfElectrode such as "AgAgCl" or "Active Electrode" */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_transducer(int handle, int edfsignal, sbyte* transducer);

/* Set the physical dimension (e.g. uV, bpm, mA, %, etc...) */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_physical_dimension(int handle, int edfsignal, sbyte* phys_dim);

/* Set the start date and time of the recording */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_startdatetime(int handle,
                                                   int startdate_year, int startdate_month, int startdate_day,
                                                   int starttime_hour, int starttime_minute, int starttime_second);

/* Set the patientname */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_patientname(int handle, sbyte* patientname);

/* Set the patientcode */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_patientcode(int handle, sbyte* patientcode);

/* Set the sex of a patient
 * female = 0, male = 1 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_sex(int handle, int sex);

/* gender = 0 (female), gender = 1 (male) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    [Obsolete("Use edf_set_sex instead.")]
    public static extern int edf_set_gender(int handle, int sex);

/* Set the birthdate of the patient. */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_birthdate(int handle, int birthdate_year, int birthdate_month, int birthdate_day);

/* Set optional additional info related to the patient, e.g. a medical history. */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_patient_additional(int handle, sbyte* patient_additional);

/* Set the administration code, (e.g. hospital number/PID) */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_admincode(int handle, sbyte* admincode);

/* Set the name of the technician or responsible person for the equipment */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_technician(int handle, sbyte* technician);

/* Set the brand/model and/or the serial number the recording device */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_equipment(int handle, sbyte* equipment);

/* Set optional additional info related to the recording. */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_set_recording_additional(int handle, sbyte* recording_additional);

/* Use this function to write physical samples, e.g. in uV
 * The physical samples are stored in a double array.
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfwrite_physical_samples(int handle, double* buf);

/* Use this function to write a block with physical samples, e.g. in uV
 * buf[0..(samples per signalX)-1] will have the data for the first signal.
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_blockwrite_physical_samples(int handle, double* buf);

/* Use this function to store digital samples.
 * The digital samples are stored in a short array.
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfwrite_digital_short_samples(int handle, short* buf);

/* Use this function to store digital samples.
 * The digital samples are stored in an int array.
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfwrite_digital_samples(int handle, int* buf);

/* Use this function to write a block with digital 3byte (24-bit) BDF+ samples.
 * buf[0..(samples per signalX)-1] will have the data for the first signal
 * The function expects 3 bytes per sample!  
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_blockwrite_digital_3byte_samples(int handle, void* buf);

/* Use this function to write a block with digital samples.
 * buf[0..(samples per signalX)-1] will have the data for the first signal
 * The function expects arrays of int16 (2 bytes per sample)! 
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_blockwrite_digital_short_samples(int handle, short* buf);

/* Use this function to write a block with digital samples.
 * buf[0..(samples per signalX)-1] will have the data for the first signal
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edf_blockwrite_digital_samples(int handle, int* buf);

/* Use this function to add annotations while writing an BDF+ or EDF+ file.
 * onset and duration are in microseconds.
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfwrite_annotation_utf8_hr(int handle, long onset, long duration, sbyte* description);

/* Obsolete, replaced with edfwrite_annotation_utf8_hr! */

    [Obsolete("Use edfwrite_annotation_utf8_hr instead.")]
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfwrite_annotation_utf8(int handle, long onset, long duration, sbyte* description);

/* Use this function to add annotations while writing an BDF+ or EDF+ file.
 * onset and duration are in microseconds.
*/

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfwrite_annotation_latin1_hr(int handle, long onset, long duration, sbyte* description);

/* Obsolete, replaced with edfwrite_annotation_latin1_hr! */

    [Obsolete("Use edfwrite_annotation_latin1_hr instead.")]
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfwrite_annotation_latin1(int handle, long onset, long duration, sbyte* description);

/* Use this function to set the datarecord duration.
 * This function is only used at writing.
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_datarecord_duration(int handle, int duration);

    /// <summary>
    /// Unlike edf_set_datarecord_duration, this overload has no comment of its own; both take the
    /// duration as an int and return an int status from the native library.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_micro_datarecord_duration(int handle, int duration);

/* Sets the number of signals that contain annotations. */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_number_of_annotation_signals(int handle, int annot_signals);

/* Sets the subsecond starttime in the header. */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_subsecond_starttime(int handle, int subsecond);

/* Sets the position of the annotation signal:
 * EDF_ANNOT_IDX_POS_START, EDF_ANNOT_IDX_POS_MIDDLE or EDF_ANNOT_IDX_POS_END.
 */

    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_set_annot_chan_idx_pos(int handle, int pos);

    #region Backwards compatibility layer

    /// <summary>
    /// Overload that marshals a managed string as an ANSI, null-terminated char pointer. The native
    /// side receives a temporary copy, so characters outside the ANSI code page may not reach the
    /// path intact.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static unsafe extern int edfopen_file_readonly([MarshalAs(UnmanagedType.LPStr)] string path,
        Header* edfhdr, int read_annotations);

    /// <summary>
    /// Same string marshalling as the readonly-open overload; use the sbyte* form when the caller
    /// must control the exact bytes of the path.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edflib_is_file_used([MarshalAs(UnmanagedType.LPStr)] string path);

    /// <summary>
    /// The array is marked [Out] only, so its previous contents are not sent to native code. It
    /// must hold at least n doubles, because the native side writes n values without knowing the
    /// managed length.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edfread_physical_samples(int handle, int edfsignal, int n, [Out] double[] buf);

    /// <summary>
    /// As with the physical overload, the array must hold at least n ints. The values are raw
    /// digital samples, not scaled to physical units.
    /// </summary>
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edfread_digital_samples(int handle, int edfsignal, int n, [Out] int[] buf);

    /* edfopen_file_writeonly(const char *path, int filetype, int number_of_signals) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edfopen_file_writeonly([MarshalAs(UnmanagedType.LPStr)] string path, int filetype,
        int number_of_signals);

    /* edfopen_file_writeonly_with_params(const char *path, int filetype, int number_of_signals, int samplefrequency, double phys_max_min, const char *phys_dim) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edfopen_file_writeonly_with_params(
        [MarshalAs(UnmanagedType.LPStr)] string path, int filetype,
        int number_of_signals, int samplefrequency, double phys_max_min,
        [MarshalAs(UnmanagedType.LPStr)] string phys_dim);

    /* edfwrite_physical_samples(int handle, const double *buf) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edfwrite_physical_samples(int handle, [In] double[] buf);

    /* edf_blockwrite_physical_samples(int handle, const double *buf) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_blockwrite_physical_samples(int handle, [In] double[] buf);

    /* edfwrite_digital_short_samples(int handle, const short *buf) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edfwrite_digital_short_samples(int handle, [In] short[] buf);

    /* edf_blockwrite_digital_3byte_samples(int handle, const void *buf) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_blockwrite_digital_3byte_samples(int handle, [In] IntPtr buf);

    /* edf_blockwrite_digital_3byte_samples(int handle, const uint8_t* buf) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, EntryPoint = "edf_blockwrite_digital_3byte_samples")]
    public static extern int edf_blockwrite_digital_3byte_samples(int handle, [In] byte[] buf);

    /* edfwrite_digital_samples(int handle, const int *buf) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edfwrite_digital_samples(int handle, [In] int[] buf);

    /* edf_blockwrite_digital_short_samples(int handle, const short *buf) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_blockwrite_digital_short_samples(int handle, [In] short[] buf);

    /* edf_blockwrite_digital_samples(int handle, const int *buf) */
    [DllImport("EDFlib", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    public static extern int edf_blockwrite_digital_samples(int handle, [In] int[] buf);

    #endregion
}
