/*
 * Checks that offset and count pick a non-empty range inside the array, and throws
 * ArgumentNullException or ArgumentOutOfRangeException if they do not.
 */
using System;

namespace SharpEDFlib.Helpers
{
    internal static class ArrayHelper
    {
        public static void ValidateArray<T>(T[] array, int offset, int count)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            if (offset < 0 || offset >= array.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            // For a length of 10 and offset 8, only count 1 or 2 passes.
            if (count <= 0 || offset + count > array.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
        }
    }
}
