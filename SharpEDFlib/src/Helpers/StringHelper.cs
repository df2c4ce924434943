/*
 * Converts between .NET strings and zero-terminated byte arrays. It also pins those arrays while a
 * property-setting delegate reads them. Each encoder returns an array ending in a zero byte, so a
 * pointer taken in a fixed block always ends at a terminator.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SharpEDFlib.Helpers
{
    internal static class StringHelper
    {
        public static unsafe string CStrToString(sbyte* cstr, bool trim = false)
        {
            // Reads bytes up to the first zero and decodes them as ANSI; trim removes leading and
            // trailing white space.
            var str = Marshal.PtrToStringAnsi((IntPtr)cstr);

            return trim ? str.Trim() : str;
        }

        public static byte[] StringToAsciiCStr(string str)
        {
            // Encoding.ASCII turns each character outside 0–127 into '?'.
            var bytes = Encoding.ASCII.GetBytes(str);
            if (bytes == null || bytes.Length == 0)
            {
                // An empty string becomes a single zero byte, which is an empty C string.
                return new byte[1];
            }

            // GetBytes adds no terminator, so a copy one byte longer is made. New arrays are
            // zero-filled, so the extra byte is the terminator; "abc" gives 4 bytes.
            if (bytes[bytes.Length - 1] != 0)
            {
                var bytes2 = new byte[bytes.Length + 1];
                Array.Copy(bytes, bytes2, bytes.Length);

                return bytes2;
            }

            return bytes;
        }

        public static byte[] StringToLatin1CStr(string str)
        {
            var bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(str);
            if (bytes == null || bytes.Length == 0)
            {
                return new byte[1];
            }

            if (bytes[bytes.Length - 1] != 0)
            {
                var bytes2 = new byte[bytes.Length + 1];
                Array.Copy(bytes, bytes2, bytes.Length);

                return bytes2;
            }

            return bytes;
        }

        public static byte[] StringToUtf8CStr(string str)
        {
            // Same scheme as the ASCII version, but non-ASCII characters become multi-byte UTF-8
            // sequences.
            var bytes = Encoding.UTF8.GetBytes(str);
            if (bytes == null || bytes.Length == 0)
            {
                return new byte[1];
            }

            if (bytes[bytes.Length - 1] != 0)
            {
                var bytes2 = new byte[bytes.Length + 1];
                Array.Copy(bytes, bytes2, bytes.Length);

                return bytes2;
            }

            return bytes;
        }

        public static unsafe void SetAsciiProperty(Interop.SetAsciiPropertyDelegate writeAscii, int handle, string str, string function)
        {
            // fixed pins the array so the pointer stays valid while writeAscii runs; only a -1
            // return counts as failure.
            fixed (byte* bytes = StringHelper.StringToAsciiCStr(str))
            {
                ExceptionHelper.ThrowIfEqual(writeAscii(handle, (sbyte*)bytes), -1, function);
            }
        }

        public static unsafe void SetSignalAsciiProperty(Interop.SetSignalAsciiPropertyDelegate writeAscii, int handle, int signal, string str, string function)
        {
            fixed (byte* bytes = StringHelper.StringToAsciiCStr(str))
            {
                ExceptionHelper.ThrowIfEqual(writeAscii(handle, signal, (sbyte*)bytes), -1, function);
            }
        }
    }
}
