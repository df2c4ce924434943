/*
 * Verifies a file's Authenticode signature through WinVerifyTrust and, on success, returns
 * evidence holding the signing certificate and whether a countersigner exists.
 * WindowsTrustDataHandle allocates unmanaged copies of the path and the file-info struct that
 * WindowsTrustDataNative points at. TryRead calls WinVerifyTrust once with the verify action, then
 * again with the close action when state data came back, before the handle frees that memory. On
 * non-Windows systems or for missing files, it returns false without calling native code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EDFStudio.App.Updates;

internal sealed class WindowsAuthenticodeEvidenceReader : IWindowsAuthenticodeEvidenceReader
{
    /// <summary>
    /// The same action id must be passed to both the verify call and the closing call.
    /// </summary>
    private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        ref WindowsTrustDataNative data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(
        IntPtr providerData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    public bool TryRead(string path, out AuthenticodeEvidence? evidence)
    {
        evidence = null;
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
            return false;

        using WindowsTrustDataHandle handle = new(path);
        int result = WinVerifyTrust(
            IntPtr.Zero,
            ActionGenericVerifyV2,
            ref handle.Native);
        try
        {
            // A nonzero result means verification failed; the finally block still releases any
            // state data.
            if (result != 0 || handle.Native.StateData == IntPtr.Zero)
                return false;

            IntPtr provider = WTHelperProvDataFromStateData(handle.Native.StateData);
            // A countersigner of the first signer is taken as a timestamp; a null provider counts
            // as untimestamped.
            bool timestamped = provider != IntPtr.Zero &&
                WTHelperGetProvSignerFromChain(provider, 0, true, 0) != IntPtr.Zero;
            using X509Certificate certificate = X509Certificate
                .CreateFromSignedFile(path);
            evidence = new AuthenticodeEvidence(
                new X509Certificate2(certificate),
                true,
                timestamped);
            return true;
        }
        catch (CryptographicException)
        {
            // CreateFromSignedFile throws this when no certificate can be read, which is treated
            // as no evidence.
            return false;
        }
        finally
        {
            // The close action runs here, before the using declaration disposes the handle, so
            // FileInfo is still valid for this call.
            if (handle.Native.StateData != IntPtr.Zero)
            {
                handle.Native.StateAction = 2; // WTD_STATEACTION_CLOSE
                WinVerifyTrust(
                    IntPtr.Zero,
                    ActionGenericVerifyV2,
                    ref handle.Native);
            }
        }
    }
}

/// <summary>
/// Sequential layout keeps fields in the order the native trust-data struct expects; StructSize
/// tells the API which size it received.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct WindowsTrustDataNative
{
    public int StructSize;
    public IntPtr PolicyCallbackData;
    public IntPtr SipClientData;
    public uint UiChoice;
    public uint RevocationChecks;
    public uint UnionChoice;
    public IntPtr FileInfo;
    public uint StateAction;
    public IntPtr StateData;
    public IntPtr UrlReference;
    public uint ProviderFlags;
    public uint UiContext;
    public IntPtr SignatureSettings;

    public static WindowsTrustDataNative Create(IntPtr fileInfo) => new()
    {
        StructSize = Marshal.SizeOf<WindowsTrustDataNative>(),
        UiChoice = 2, // WTD_UI_NONE
        UnionChoice = 1, // WTD_CHOICE_FILE
        FileInfo = fileInfo,
        StateAction = 1, // WTD_STATEACTION_VERIFY
        ProviderFlags = 0x00000080 // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
    };
}

/// <summary>
/// Native points to _fileInfo, which points to _filePath, so both must stay allocated across every
/// WinVerifyTrust call on this handle.
/// </summary>
internal sealed class WindowsTrustDataHandle : IDisposable
{
    private IntPtr _filePath;
    private IntPtr _fileInfo;
    /// <summary>
    /// This is a field rather than a property, so it can be passed by ref and receive StateData
    /// back in place.
    /// </summary>
    public WindowsTrustDataNative Native;

    public WindowsTrustDataHandle(string path)
    {
        try
        {
            _filePath = Marshal.StringToCoTaskMemUni(path);
            WindowsTrustFileInfoNative fileInfo = new()
            {
                StructSize = Marshal.SizeOf<WindowsTrustFileInfoNative>(),
                FilePath = _filePath
            };
            _fileInfo = Marshal.AllocCoTaskMem(
                Marshal.SizeOf<WindowsTrustFileInfoNative>());
            // The memory is fresh, so there is no old structure to delete first.
            Marshal.StructureToPtr(fileInfo, _fileInfo, false);
            Native = WindowsTrustDataNative.Create(_fileInfo);
        }
        catch
        {
            // If a later allocation throws, memory from earlier steps is freed before rethrowing.
            Free();
            throw;
        }
    }

    public void Dispose()
    {
        Free();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Zeroing each pointer after freeing it makes repeated Dispose calls harmless and clears
    /// Native's stale FileInfo.
    /// </summary>
    private void Free()
    {
        if (_fileInfo != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(_fileInfo);
            _fileInfo = IntPtr.Zero;
            Native.FileInfo = IntPtr.Zero;
        }
        if (_filePath != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(_filePath);
            _filePath = IntPtr.Zero;
        }
    }
}
