/*
 * Keeps each account's secret as one generic credential in Windows Credential Manager, named by
 * the prefix plus the account, through the advapi32 Cred functions. Read copies the stored blob
 * into a managed array and frees the buffer Windows allocated. Write builds a CREDENTIALW on the
 * stack, with the target and comment in unmanaged UTF-16 and the secret pinned, and passes it to
 * CredWriteW. Each failure is read from the last Win32 error and turned by ErrorFor into an
 * exception, except "not found", which Read and Delete return as null or false.
 */
using System.Runtime.InteropServices;

namespace Allalin.Security;

/// <summary>
/// Reaches Windows Credential Manager through advapi32: one generic credential per account,
/// filed under <see cref="TargetPrefix"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class WindowsCredentialManager : INativeSecretBackend
{
    /// <summary>Every entry's target name starts with this, so changing it hides all entries saved before.</summary>
    public const string TargetPrefix = "com.allalin.Connection/";

    /// <summary>CRED_MAX_CREDENTIAL_BLOB_SIZE: five 512-byte pages.</summary>
    internal const int MaximumCredentialBlobBytes = 5 * 512;

    private const string Advapi32 = "advapi32.dll";
    /// <summary>
    /// CRED_TYPE_GENERIC and CRED_PERSIST_LOCAL_MACHINE, the values the Cred functions expect;
    /// reads, writes and deletes all use the same type, so an entry is only found under the type it
    /// was written with.
    /// </summary>
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    /// <summary>
    /// Win32 ERROR_NOT_FOUND and ERROR_NO_SUCH_LOGON_SESSION, compared with the error each failed
    /// call leaves behind.
    /// </summary>
    private const int ErrorNotFound = 1168;
    private const int ErrorNoSuchLogonSession = 1312;

    internal const string NoLogonSessionMessage =
        "Windows Credential Manager is not available in this session, so credentials cannot be stored or read. " +
        "Sign in to Windows interactively, then try again.";

    public string StoreName => "Windows Credential Manager";
    /// <summary>
    /// The blob limit is exposed to callers through INativeSecretBackend: 5 × 512 = 2560 bytes.
    /// </summary>
    public int MaximumSecretBytes => MaximumCredentialBlobBytes;

    /// <summary>
    /// What would stop the first Credential Manager call, in words someone can act on, or
    /// <c>null</c> when this session can hold a secret.
    /// </summary>
    public static string? DescribeProblem()
    {
        // Reading an entry that is not there answers "not found" in a session that has a credential store.
        if (CredReadW(TargetPrefix + "probe", CredTypeGeneric, 0, out var credential))
        {
            // If the probe entry does exist, the buffer Windows returned must still be freed, and
            // the store is evidently usable.
            CredFree(credential);
            return null;
        }

        // Readable here because the import sets SetLastError. For example, 1168 means the store
        // answered and is usable, 1312 gives the sign-in message, and any other code is named in
        // the text.
        return Marshal.GetLastPInvokeError() switch
        {
            ErrorNotFound => null,
            ErrorNoSuchLogonSession => NoLogonSessionMessage,
            var error => $"Windows Credential Manager could not be reached (error {error}).",
        };
    }

    public unsafe byte[]? Read(string account)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        // The target is the same prefix-plus-account string Write and Delete use, so all three
        // reach one entry.
        if (!CredReadW(TargetPrefix + account, CredTypeGeneric, 0, out var found))
        {
            var error = Marshal.GetLastPInvokeError();
            // Only a missing entry becomes null; every other error is thrown through ErrorFor.
            return error == ErrorNotFound ? null : throw ErrorFor(error, "read");
        }

        try
        {
            // The returned address points at a CREDENTIALW that Windows owns, so its fields are
            // read through the matching struct layout.
            var credential = (Credential*)found;
            // The blob lives inside the buffer that CredFree releases, so it is copied into a
            // managed array first; a zero-length blob gives an empty array.
            return new ReadOnlySpan<byte>((void*)credential->CredentialBlob, (int)credential->CredentialBlobSize).ToArray();
        }
        finally
        {
            CredFree(found);
        }
    }

    public unsafe void Write(string account, string label, ReadOnlySpan<byte> secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        // The struct holds raw addresses, so the strings are copied to unmanaged memory and freed
        // in the finally block, whether or not the write succeeds.
        var target = Marshal.StringToHGlobalUni(TargetPrefix + account);
        var comment = Marshal.StringToHGlobalUni(label);
        try
        {
            // Pinning keeps the secret's address fixed for the length of CredWriteW; the pointer
            // is valid only inside this block.
            fixed (byte* blob = secret)
            {
                // Flags, the last-written time, attributes, alias and user name stay zero; Persist
                // asks that the entry outlast this logon session on this computer.
                var credential = new Credential
                {
                    Type = CredTypeGeneric,
                    TargetName = target,
                    Comment = comment,
                    CredentialBlobSize = (uint)secret.Length,
                    CredentialBlob = (nint)blob,
                    Persist = CredPersistLocalMachine,
                };
                // CredWriteW creates the entry or overwrites an existing generic one with the same
                // target.
                if (!CredWriteW(&credential, 0))
                {
                    throw ErrorFor(Marshal.GetLastPInvokeError(), "save");
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(target);
            Marshal.FreeHGlobal(comment);
        }
    }

    public bool Delete(string account)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        if (CredDeleteW(TargetPrefix + account, CredTypeGeneric, 0))
        {
            return true;
        }

        var error = Marshal.GetLastPInvokeError();
        // Deleting an entry that is not there is reported as false, not as an error.
        return error == ErrorNotFound ? false : throw ErrorFor(error, "delete");
    }

    /// <summary>What a failed call means to a person.</summary>
    internal static Exception ErrorFor(int error, string operation) => error == ErrorNoSuchLogonSession
        ? new CredentialVaultUnavailableException(NoLogonSessionMessage)
        : new NativeSecretStoreException(
            $"Windows Credential Manager could not {operation} a Allalin credential (error {error}).", error);

    /// <summary>CREDENTIALW, with the string and attribute pointers left as raw addresses.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Credential
    {
        /// <summary>
        /// Field order and widths must match CREDENTIALW, because CredReadW's buffer is read
        /// through this struct and CredWriteW reads it in turn.
        /// </summary>
        public uint Flags;
        public uint Type;
        public nint TargetName;
        public nint Comment;
        /// <summary>
        /// The FILETIME is split into two 32-bit halves, so sequential layout keeps the pointer
        /// fields that follow on their natural alignment.
        /// </summary>
        public uint LastWrittenLow;
        public uint LastWrittenHigh;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public nint TargetAlias;
        public nint UserName;
    }

    /// <summary>
    /// SetLastError = true makes Marshal.GetLastPInvokeError return this call's error; UTF-16
    /// marshalling matches the W entry point.
    /// </summary>
    [LibraryImport(Advapi32, EntryPoint = "CredReadW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredReadW(string target, int type, int flags, out nint credential);

    [LibraryImport(Advapi32, EntryPoint = "CredWriteW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool CredWriteW(Credential* credential, int flags);

    [LibraryImport(Advapi32, EntryPoint = "CredDeleteW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredDeleteW(string target, int type, int flags);

    /// <summary>
    /// CredFree releases buffers returned by CredReadW; it sets no error, so none is read after it.
    /// </summary>
    [LibraryImport(Advapi32, EntryPoint = "CredFree")]
    private static partial void CredFree(nint buffer);
}
