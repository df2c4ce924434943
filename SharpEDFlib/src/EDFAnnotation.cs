/*
 * Holds one annotation read from a recording: onset and duration in microseconds with millisecond
 * views, the raw duration text and the annotation text. FromRawAnnotation turns the native
 * annotation struct into this form, and EDFReader.ReadAnnotation calls it for each requested
 * annotation.
 */
using System;

namespace SharpEDFlib
{
    public class EDFAnnotation
    {
        /// <summary>
        /// Integer division truncates: an onset of 1,500,999 µs reads as 1,500 ms, and writing
        /// 1,500 back stores 1,500,000 µs.
        /// </summary>
        public long OnsetInMilliseconds
        {
            get { return OnsetInMicroseconds / 1000; }
            set { OnsetInMicroseconds = value * 1000; }
        }

        public long DurationInMilliseconds
        {
            // -1 marks a missing duration and passes through both directions unscaled, so it never
            // becomes -1000 or 0.
            get { return DurationInMicroseconds == -1 ? -1 : DurationInMicroseconds / 1000; }
            set { DurationInMicroseconds = value == -1 ? -1 : value * 1000; }
        }

        public long OnsetInMicroseconds
        {
            get;
            set;
        }

        public long DurationInMicroseconds
        {
            get;
            set;
        } = -1;

        public string Duration
        {
            get;
            internal set;
        }

        public string Annotation
        {
            get;
            set;
        }

        #region Static Methods

        public static unsafe EDFAnnotation FromRawAnnotation(ref Interop.Annotation annotation)
        {
            string duration;
            // The native struct holds fixed-size sbyte buffers, and pinning the first element
            // gives a pointer the encoder can read. Both reads take the full buffer length, so the
            // text keeps its NUL padding until the trims below.
            fixed (sbyte* pDur = &annotation.duration[0])
            {
                duration = System.Text.Encoding.ASCII.GetString((byte*)pDur, 20);
            }
            string annot;
            fixed (sbyte* pAnn = &annotation.annotation[0])
            {
                annot = System.Text.Encoding.UTF8.GetString((byte*)pAnn, 513);
            }

            // Raw times are multiplied by 100 and then divided by 1000, so a raw 10,000,000
            // becomes 1,000,000 µs; -1 is kept as the no-duration marker.
            var durationInMicroseconds = annotation.duration_l == -1 ? -1 : (annotation.duration_l * 100) / 1000;

            duration = duration.TrimEnd('\0');
            annot = annot.TrimEnd('\0');

            return new EDFAnnotation()
            {
                OnsetInMicroseconds = (annotation.onset * 100) / 1000,
                DurationInMicroseconds = durationInMicroseconds,
                Duration = duration,
                Annotation = annot
            };
        }
        #endregion
    }
}
