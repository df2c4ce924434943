using System.Runtime.InteropServices;

namespace EDFStudio.App.Updates;

/// <summary>WINTRUST_FILE_INFO: the file that <c>WinVerifyTrust</c> checks.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct WindowsTrustFileInfoNative
{
    public int StructSize;
    public IntPtr FilePath;
    public IntPtr FileHandle;
    public IntPtr KnownSubject;
}
