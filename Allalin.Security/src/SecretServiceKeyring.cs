using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Allalin.Security;

/// <summary>
/// The freedesktop Secret Service (GNOME Keyring, KWallet and others), reached through libsecret
/// over the session D-Bus.
/// </summary>
/// <remarks>
/// Each entry is found by two attributes, the service name and the account, and holds one UTF-8
/// text. The calls block, so callers run them off the UI thread.
/// </remarks>
internal static partial class SecretServiceKeyring
{
    internal const string LibraryName = "libsecret-1.so.0";
    private const string GLibName = "libglib-2.0.so.0";
    private const string GObjectName = "libgobject-2.0.so.0";

    /// <summary>SECRET_SERVICE_OPEN_SESSION: open a session with the service, which it must answer.</summary>
    private const int OpenSession = 1 << 1;

    internal const string MissingLibraryReason = "The Secret Service client library (" + LibraryName + ") is not " +
        "installed, so Allalin cannot keep credentials in this computer's keyring. Install libsecret to use it.";

    /// <summary>Whether libsecret can be loaded; when not, <paramref name="detail"/> says so.</summary>
    public static bool IsAvailable([NotNullWhen(false)] out string? detail)
    {
        detail = NativeLibrary.TryLoad(LibraryName, out var library)
            && NativeLibrary.TryGetExport(library, "secret_password_storev_sync", out _)
            ? null
            : MissingLibraryReason;
        return detail is null;
    }

    /// <summary>Opens a session with the Secret Service, so a session without one is found before anything is stored.</summary>
    /// <exception cref="SecretServiceException">No Secret Service answered on the session bus.</exception>
    public static void Connect()
    {
        var service = secret_service_get_sync(OpenSession, 0, out var error);
        ThrowIfFailed(error, service != 0, "No keyring answered on this session's D-Bus");
        g_object_unref(service);
    }

    /// <summary>Stores <paramref name="secret"/> for the account, replacing what was there.</summary>
    public static void Store(string service, string account, string? collection, string label, string secret)
    {
        using var attributes = new Attributes(service, account);
        var stored = secret_password_storev_sync(0, attributes.Table, collection, label, secret, 0, out var error);
        ThrowIfFailed(error, stored != 0, "The keyring did not store the credentials");
    }

    /// <summary>The secret stored for the account, or <see langword="null"/> when there is none.</summary>
    public static string? Lookup(string service, string account)
    {
        using var attributes = new Attributes(service, account);
        var found = secret_password_lookupv_sync(0, attributes.Table, 0, out var error);
        ThrowIfFailed(error, true, "The keyring did not read the credentials");
        if (found == 0)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(found);
        }
        finally
        {
            // Wipes the copy libsecret made before freeing it.
            secret_password_free(found);
        }
    }

    /// <summary>Removes the account's entry; <see langword="false"/> when there was none.</summary>
    public static bool Clear(string service, string account)
    {
        using var attributes = new Attributes(service, account);
        var cleared = secret_password_clearv_sync(0, attributes.Table, 0, out var error);
        ThrowIfFailed(error, true, "The keyring did not remove the credentials");
        return cleared != 0;
    }

    /// <summary>Turns a GError, or a failure without one, into a <see cref="SecretServiceException"/>.</summary>
    private static void ThrowIfFailed(nint error, bool succeeded, string what)
    {
        if (error != 0)
        {
            // GError: a 32-bit domain, a 32-bit code, then the message.
            var message = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(error, 8));
            g_error_free(error);
            throw new SecretServiceException($"{what}: {message}");
        }

        if (!succeeded)
        {
            throw new SecretServiceException(what + ".");
        }
    }

    /// <summary>The attribute table one call needs, and the UTF-8 strings it points at.</summary>
    private sealed class Attributes : IDisposable
    {
        private readonly nint[] _strings;

        public Attributes(string service, string account)
        {
            var glib = NativeLibrary.Load(GLibName);
            Table = g_hash_table_new(NativeLibrary.GetExport(glib, "g_str_hash"), NativeLibrary.GetExport(glib, "g_str_equal"));
            _strings = [Marshal.StringToCoTaskMemUTF8("service"), Marshal.StringToCoTaskMemUTF8(service),
                Marshal.StringToCoTaskMemUTF8("account"), Marshal.StringToCoTaskMemUTF8(account)];
            g_hash_table_insert(Table, _strings[0], _strings[1]);
            g_hash_table_insert(Table, _strings[2], _strings[3]);
        }

        public nint Table { get; }

        public void Dispose()
        {
            // The table was made without free functions, so it is released before the strings it names.
            g_hash_table_unref(Table);
            foreach (var text in _strings)
            {
                Marshal.FreeCoTaskMem(text);
            }
        }
    }

    [LibraryImport(LibraryName)]
    private static partial nint secret_service_get_sync(int flags, nint cancellable, out nint error);

    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int secret_password_storev_sync(nint schema, nint attributes, string? collection,
        string label, string password, nint cancellable, out nint error);

    [LibraryImport(LibraryName)]
    private static partial nint secret_password_lookupv_sync(nint schema, nint attributes, nint cancellable, out nint error);

    [LibraryImport(LibraryName)]
    private static partial int secret_password_clearv_sync(nint schema, nint attributes, nint cancellable, out nint error);

    [LibraryImport(LibraryName)]
    private static partial void secret_password_free(nint password);

    [LibraryImport(GLibName)]
    private static partial nint g_hash_table_new(nint hash, nint equal);

    [LibraryImport(GLibName)]
    private static partial int g_hash_table_insert(nint table, nint key, nint value);

    [LibraryImport(GLibName)]
    private static partial void g_hash_table_unref(nint table);

    [LibraryImport(GLibName)]
    private static partial void g_error_free(nint error);

    [LibraryImport(GObjectName)]
    private static partial void g_object_unref(nint instance);
}

/// <summary>
/// The Secret Service could not be reached or refused a request. The message names what failed,
/// never a secret.
/// </summary>
public sealed class SecretServiceException : Exception
{
    public SecretServiceException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
