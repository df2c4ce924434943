/*
 * An exception type whose three constructors simply forward to the matching Exception
 * constructors.
 */
using System;

namespace SharpEDFlib
{
    // ReSharper disable once IdentifierTypo
    public class EDFException : Exception
    {
        public EDFException() : base()
        {

        }

        public EDFException(string message) : base(message)
        {

        }

        /// <summary>
        /// The inner exception becomes InnerException, preserving the underlying cause.
        /// </summary>
        public EDFException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
