using System.ComponentModel;
using System.Runtime.InteropServices;

namespace FoxTerm;

/// <summary>
/// Reads an SSH password or key passphrase the user saved as a generic credential of the Windows
/// Credential Manager.
/// </summary>
internal static class SshCredentialStore
{
    const int CRED_TYPE_GENERIC = 1;
    const int ERROR_NOT_FOUND = 1168;
    const int ERROR_NOT_SUPPORTED = 50;

    /// <summary>The credential's target name, e.g. "FoxTerm SSH user@host:22".</summary>
    internal static string Target(SshSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return "FoxTerm SSH " + settings.Username + "@" + settings.Endpoint;
    }

    /// <summary>
    /// The saved secret, or null when none is saved. Any other failure, and a system without the
    /// Credential Manager, is a Win32Exception.
    /// </summary>
    internal static string? Read(string target)
    {
        ArgumentNullException.ThrowIfNull(target);
        IntPtr credential;
        bool found;
        try { found = CredRead(target, CRED_TYPE_GENERIC, 0, out credential); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            throw new Win32Exception(ERROR_NOT_SUPPORTED, "The Windows Credential Manager is not available on this system.");
        }
        if (!found)
        {
            int code = Marshal.GetLastWin32Error();
            if (code == ERROR_NOT_FOUND)
                return null;
            throw new Win32Exception(code);
        }
        try
        {
            Credential saved = Marshal.PtrToStructure<Credential>(credential);
            // The Credential Manager keeps a generic password as UTF-16 without a terminator.
            return saved.CredentialBlobSize == 0 ? "" : Marshal.PtrToStringUni(saved.CredentialBlob, saved.CredentialBlobSize / 2);
        }
        finally { CredFree(credential); }
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll")]
    static extern void CredFree(IntPtr buffer);

    /// <summary>CREDENTIALW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Credential
    {
        internal int Flags;
        internal int Type;
        internal IntPtr TargetName;
        internal IntPtr Comment;
        internal long LastWritten;
        internal int CredentialBlobSize;
        internal IntPtr CredentialBlob;
        internal int Persist;
        internal int AttributeCount;
        internal IntPtr Attributes;
        internal IntPtr TargetAlias;
        internal IntPtr UserName;
    }
}
