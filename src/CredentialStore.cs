/*
 * Saves, reads and deletes a server's username and password as a generic Windows credential. The
 * credential's target is the server address behind a fixed prefix. The password is stored as
 * UTF-16 bytes in the credential blob and is written and read with the same encoding. A one-time
 * probe decides IsSupported, which Read and Delete check first. API failures surface as
 * Win32Exception, except a missing entry, which Read turns into null and Delete ignores.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace BrameRia;

/// <summary>The saved login of a server, kept in Windows Credential Manager as a generic credential.</summary>
static class CredentialStore
{
    /// <summary>
    /// MaximumBlob is 2560 bytes, which holds 1280 UTF-16 password characters.
    /// </summary>
    const int GenericType = 1, LocalMachinePersist = 2, NotFound = 1168, MaximumBlob = 5 * 512;
    /// <summary>
    /// Runs once. The CredFree call on a zero pointer only tests whether the library and entry
    /// point load, and a load failure becomes the message shown to the user.
    /// </summary>
    static readonly Lazy<string?> problem = new(() =>
    {
        try { CredFree(IntPtr.Zero); return null; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        { return "No Windows Credential Manager here: uncheck Remember login."; }
    });

    internal static bool IsSupported => problem.Value is null;
    internal static string UnsupportedReason => problem.Value ?? "";

    /// <summary>
    /// Every method builds the target the same way, so a login saved under an address is the one
    /// later read and deleted. Blank or over-long addresses throw before any API call.
    /// </summary>
    static string Target(string server) =>
        string.IsNullOrWhiteSpace(server) || server.Length > 32000 ? throw new ArgumentException("The server address can't be used to save a login.", nameof(server)) : "Zyron:" + server;

    internal static void Save(string server, string username, string password)
    {
        var blob = Encoding.Unicode.GetBytes(password);
        if (blob.Length > MaximumBlob) throw new ArgumentException("The password is too long to be saved.", nameof(password));
        if (username.Length > 512) throw new ArgumentException("The username is too long to be saved.", nameof(username));
        // At least one byte is allocated so that an empty password still has a buffer. The finally
        // block zeroes the unmanaged copy before freeing it.
        var memory = Marshal.AllocHGlobal(Math.Max(1, blob.Length));
        try
        {
            Marshal.Copy(blob, 0, memory, blob.Length);
            var credential = new Credential { Type = GenericType, TargetName = Target(server), UserName = username, CredentialBlob = memory, CredentialBlobSize = blob.Length, Persist = LocalMachinePersist };
            if (!CredWriteW(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.Copy(new byte[blob.Length], 0, memory, blob.Length); Marshal.FreeHGlobal(memory); }
    }

    internal static (string Username, string Password)? Read(string server)
    {
        if (!IsSupported) return null;
        if (!CredReadW(Target(server), GenericType, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            return error == NotFound ? null : throw new Win32Exception(error);
        }
        try
        {
            // The native record belongs to the API and is freed by CredFree, so its blob is copied
            // out first. A zero-size blob reads back as an empty password.
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            var blob = new byte[credential.CredentialBlobSize];
            if (blob.Length > 0) Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return (credential.UserName ?? "", Encoding.Unicode.GetString(blob));
        }
        finally { CredFree(pointer); }
    }

    internal static void Delete(string server)
    {
        if (!IsSupported) return;
        if (!CredDeleteW(Target(server), GenericType, 0) && Marshal.GetLastWin32Error() is var error and not NotFound) throw new Win32Exception(error);
    }

    /// <summary>
    /// Sequential layout mirrors the native credential record, so these fields must keep their
    /// order and types for CredWriteW and PtrToStructure to line up.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Credential
    {
        public int Flags, Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredWriteW(ref Credential credential, int flags);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredReadW(string target, int type, int flags, out IntPtr credential);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredDeleteW(string target, int type, int flags);
    [DllImport("advapi32.dll")]
    static extern void CredFree(IntPtr buffer);
}
