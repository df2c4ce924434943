/*
 * Turns integer return codes into EDFException. Each check compares a result with a code and
 * throws a message that names the function and the code, with an optional extra note and an
 * optional inner exception.
 */
using System;

namespace SharpEDFlib.Helpers
{
    internal static class ExceptionHelper
    {
        /// <summary>
        /// Throws only when the result equals the failure code. For example, a result of -1 with
        /// errorCode -1 gives "f failed with error code -1."; any other value returns quietly.
        /// </summary>
        public static void ThrowIfEqual(long result, long errorCode, string function, string additional = null, Exception innerException = null)
        {
            if (result == errorCode)
            {
                var message = $"{function} failed with error code {errorCode}.";
                if (additional != null)
                {
                    // The extra text goes on its own line after a CR LF.
                    message += $"\r\nAdditional message: {additional}.";
                }

                if (innerException == null)
                {
                    throw new EDFException(message);
                }
                else
                {
                    throw new EDFException(message, innerException);
                }
            }
        }

        /// <summary>
        /// A new TInnerException is built on every call, even when nothing is thrown, and is passed
        /// on as the inner exception.
        /// </summary>
        public static void ThrowIfEqual<TInnerException>(long result, long errorCode, string function, string additional = null) where TInnerException : Exception, new()
        {
            ThrowIfEqual(result, errorCode, function, additional, new TInnerException());
        }

        /// <summary>
        /// The opposite test: any result other than expected throws, and the message reports both
        /// values, e.g. "f failed with return code -3, expected 0."
        /// </summary>
        public static void ThrowIfNotEqual(long result, long expected, string function, string additional = null, Exception innerException = null)
        {
            if (result != expected)
            {
                var message = $"{function} failed with return code {result}, expected {expected}.";
                if (additional != null)
                {
                    message += $"\r\nAdditional message: {additional}.";
                }

                if (innerException == null)
                {
                    throw new EDFException(message);
                }
                else
                {
                    throw new EDFException(message, innerException);
                }
            }
        }

        public static void ThrowIfNotEqual<TInnerException>(long result, long expected, string function, string additional = null) where TInnerException : Exception, new()
        {
            ThrowIfNotEqual(result, expected, function, additional, new TInnerException());
        }

        /// <summary>
        /// Fits calls that return a handle or index on success. Zero and positive values pass, and
        /// any negative value throws with that value as the code.
        /// </summary>
        public static void ThrowIfNegative(int result, string function, string additional = null, Exception innerException = null)
        {
            if (result < 0)
            {
                var message = $"{function} failed with error code {result}.";
                if (additional != null)
                {
                    message += $"\r\nAdditional message: {additional}.";
                }

                if (innerException == null)
                {
                    throw new EDFException(message);
                }
                else
                {
                    throw new EDFException(message, innerException);
                }
            }
        }
    }
}
