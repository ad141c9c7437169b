using System.Runtime.InteropServices;
using System.Text;

namespace Allalin.Security;

/// <summary>
/// Reaches the Keychain directly, through Security.framework.
///
/// <para>
/// Deliberately not the <c>security</c> command: a secret on its command line is
/// readable by other processes on the machine. Security.framework holds the
/// secret in this process and never puts it on a command line.
/// </para>
///
/// <para>
/// Two callback structs are the proper, framework-provided way to build a
/// string-keyed Keychain query. They are located by exported symbol rather than
/// by the size of a struct we would have to guess.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class MacKeychain : INativeSecretBackend
{
    private sealed class Constants
    {
        public required nint Class { get; init; }
        public required nint ClassGenericPassword { get; init; }
        public required nint AttrService { get; init; }
        public required nint AttrAccount { get; init; }
        public required nint AttrLabel { get; init; }
        public required nint ValueData { get; init; }
        public required nint ReturnData { get; init; }
        public required nint MatchLimit { get; init; }
        public required nint MatchLimitOne { get; init; }
        public required nint BooleanTrue { get; init; }
        public required nint DictionaryKeyCallBacks { get; init; }
        public required nint DictionaryValueCallBacks { get; init; }

        public static unsafe Constants Load()
        {
            nint security = NativeLibrary.Load("/System/Library/Frameworks/Security.framework/Security");
            nint foundation = NativeLibrary.Load("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation");
            return new Constants
            {
                Class = Value(security, "kSecClass"),
                ClassGenericPassword = Value(security, "kSecClassGenericPassword"),
                AttrService = Value(security, "kSecAttrService"),
                AttrAccount = Value(security, "kSecAttrAccount"),
                AttrLabel = Value(security, "kSecAttrLabel"),
                ValueData = Value(security, "kSecValueData"),
                ReturnData = Value(security, "kSecReturnData"),
                MatchLimit = Value(security, "kSecMatchLimit"),
                MatchLimitOne = Value(security, "kSecMatchLimitOne"),
                BooleanTrue = Value(foundation, "kCFBooleanTrue"),
                DictionaryKeyCallBacks = NativeLibrary.GetExport(foundation, "kCFTypeDictionaryKeyCallBacks"),
                DictionaryValueCallBacks = NativeLibrary.GetExport(foundation, "kCFTypeDictionaryValueCallBacks"),
            };
        }

        /// <summary>
        /// The exported symbol is a pointer to where the constant is kept, so it is read through
        /// once; the callback structs are passed by address and so skip this step.
        /// </summary>
        private static unsafe nint Value(nint library, string name) =>
            *(nint*)NativeLibrary.GetExport(library, name);
    }

    // Opened on first use and kept: only the Keychain calls ever need it, and
    // treating the framework as optional keeps a non-macOS process whole.
    private static readonly Lazy<Constants> Keys = new(
        Constants.Load, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Every entry is filed under this service, so changing it hides all entries saved before.
    /// </summary>
    public const string ServiceName = "com.allalin.Connection";

    public string StoreName => "macOS Keychain";
    public int MaximumSecretBytes => MaximumKeychainSecretBytes;

    /// <summary>
    /// The largest secret this backend accepts: one megabyte.
    /// </summary>
    internal const int MaximumKeychainSecretBytes = 1024 * 1024;

    internal const string LockedMessage =
        "The macOS Keychain is locked and could not ask you to unlock it. "
        + "Unlock your login keychain, then try again.";

    internal const string DeniedMessage =
        "The macOS Keychain did not let Allalin use its credentials. "
        + "Allow Allalin access when the Keychain asks, then try again.";

    internal const string UnavailableMessage =
        "The macOS Keychain is not available to Allalin, so credentials cannot be stored or read.";

    /// <summary>
    /// Anything that would make the first Keychain call fail differently, in
    /// words someone can act on, or <c>null</c> if this machine can hold a
    /// secret at all.
    /// </summary>
    /// <remarks>
    /// Only Keychain calls themselves need this library, so its
    /// absence is reported here -- where a diagnostic can afford to be told --
    /// rather than by the constructor, which the whole application runs through.
    /// </remarks>
    public static string? DescribeProblem()
    {
        // Each framework is probed without throwing, so a diagnostic can name which one is missing
        // instead of failing on first use.
        if (!NativeLibrary.TryLoad(
            "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", out nint _))
        {
            return "CoreFoundation could not be loaded, so the macOS Keychain cannot be reached.";
        }
        // Looking up one function and one constant catches a framework that loads but lacks the
        // Keychain API.
        return NativeLibrary.TryLoad(
                "/System/Library/Frameworks/Security.framework/Security", out nint security)
            && NativeLibrary.TryGetExport(security, "SecItemCopyMatching", out _)
            && NativeLibrary.TryGetExport(security, "kSecClassGenericPassword", out _)
            ? null
            : "Security.framework could not be loaded, so the macOS Keychain cannot be reached.";
    }

    /// <summary>What a non-success status means to a person.</summary>
    internal static Exception ErrorFor(int status, string operation) => status switch
    {
        -25308 =>
            new CredentialVaultUnavailableException(LockedMessage),
        -128 or
        -25293 =>
            new CredentialVaultUnavailableException(DeniedMessage),
        -25291 or
        -25292 or
        -25294 or
        -34018 =>
            new CredentialVaultUnavailableException(UnavailableMessage),
        _ => new NativeSecretStoreException(
            $"The macOS Keychain could not {operation} a Allalin credential (status {status}).", status),
    };

    public unsafe byte[]? Read(string account)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        // Reaching the constants loads both frameworks, so on a machine without them this is where
        // the first call fails.
        Constants keys = Keys.Value;
        using var cf = new CfScope();
        nint query = cf.Dictionary(
            (keys.Class, keys.ClassGenericPassword),
            (keys.AttrService, cf.String(ServiceName)),
            (keys.AttrAccount, cf.String(account)),
            (keys.ReturnData, keys.BooleanTrue),
            (keys.MatchLimit, keys.MatchLimitOne));
        nint result = nint.Zero;
        // Only on success does result own a CFData, which the finally block releases; on -25300 or
        // any other status there is nothing to free.
        int status = MacKeychainNativeMethods.SecItemCopyMatching(query, &result);
        if (status == -25300)
        {
            return null;
        }
        if (status != 0)
        {
            throw ErrorFor(status, "read");
        }
        try
        {
            // The bytes are copied out before the release, because the pointer is good only while
            // the CFData lives. A length beyond int.MaxValue throws rather than wrapping.
            return new ReadOnlySpan<byte>(
                MacKeychainNativeMethods.CFDataGetBytePtr(result),
                checked((int)MacKeychainNativeMethods.CFDataGetLength(result))).ToArray();
        }
        finally
        {
            MacKeychainNativeMethods.CFRelease(result);
        }
    }

    public void Write(string account, string label, ReadOnlySpan<byte> secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        Constants keys = Keys.Value;
        using var cf = new CfScope();
        nint service = cf.String(ServiceName);
        nint who = cf.String(account);
        nint what = cf.String(label);
        nint data = cf.Data(secret);

        nint query = cf.Dictionary((keys.Class, keys.ClassGenericPassword),
            (keys.AttrService, service), (keys.AttrAccount, who));
        nint changes = cf.Dictionary((keys.ValueData, data), (keys.AttrLabel, what));
        // Updating first keeps an existing entry in place, attributes included; adding happens
        // only when no entry matches.
        int status = MacKeychainNativeMethods.SecItemUpdate(query, changes);
        if (status == -25300)
        {
            // The add repeats the service and account from the query, so a later update or read
            // finds this same entry.
            status = MacKeychainNativeMethods.SecItemAdd(cf.Dictionary(
                (keys.Class, keys.ClassGenericPassword),
                (keys.AttrService, service), (keys.AttrAccount, who),
                (keys.AttrLabel, what), (keys.ValueData, data)), nint.Zero);
            // Another writer got there between the two calls.
            if (status == -25299)
            {
                // The retry result becomes the final status, so a second failure is reported as a
                // save error rather than ignored.
                status = MacKeychainNativeMethods.SecItemUpdate(query, changes);
            }
        }
        if (status != 0)
        {
            throw ErrorFor(status, "save");
        }
    }

    public bool Delete(string account)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        Constants keys = Keys.Value;
        using var cf = new CfScope();
        int status = MacKeychainNativeMethods.SecItemDelete(cf.Dictionary(
            (keys.Class, keys.ClassGenericPassword),
            (keys.AttrService, cf.String(ServiceName)),
            (keys.AttrAccount, cf.String(account))));
        // A missing entry is not an error: false tells the caller there was nothing to delete.
        if (status == -25300)
        {
            return false;
        }
        return status == 0
            ? true
            : throw ErrorFor(status, "delete");
    }

    /// <summary>
    /// Releases every CF object built for one call, whatever else happened.
    /// </summary>
    private sealed class CfScope : IDisposable
    {
        public unsafe nint String(string text)
        {
            // CFStringCreateWithCString reads up to a terminating zero byte, so one is appended.
            // Text holding its own zero byte is cut short there.
            fixed (byte* bytes = Encoding.UTF8.GetBytes(text + "\0"))
            {
                return Own(MacKeychainNativeMethods.CFStringCreateWithCString(
                    nint.Zero, bytes, 0x08000100u));
            }
        }

        public unsafe nint Data(ReadOnlySpan<byte> bytes)
        {
            // An empty span pins as a null pointer; with a length of zero the call still yields a
            // valid, empty CFData.
            fixed (byte* pointer = &bytes.GetPinnableReference())
            {
                return Own(MacKeychainNativeMethods.CFDataCreate(nint.Zero, pointer, bytes.Length));
            }
        }

        public unsafe nint Dictionary(params (nint Key, nint Value)[] pairs)
        {
            Constants keys = Keys.Value;
            // Stack space grows with the number of pairs; callers here pass at most five.
            nint* forKeys = stackalloc nint[pairs.Length];
            nint* forValues = stackalloc nint[pairs.Length];
            for (int index = 0; index < pairs.Length; index++)
            {
                forKeys[index] = pairs[index].Key;
                forValues[index] = pairs[index].Value;
            }
            // The CFType callbacks make the dictionary retain its keys and values, so releasing
            // the strings and data in this scope before the dictionary is still sound.
            return Own(MacKeychainNativeMethods.CFDictionaryCreate(
                nint.Zero, forKeys, forValues, pairs.Length,
                keys.DictionaryKeyCallBacks, keys.DictionaryValueCallBacks));
        }

        public void Dispose()
        {
            // Releasing in reverse order frees each dictionary before the objects it was built
            // from.
            for (int index = _owned.Count - 1; index >= 0; index--)
            {
                MacKeychainNativeMethods.CFRelease(_owned[index]);
            }
            // Clearing the list makes a second Dispose release nothing twice.
            _owned.Clear();
        }

        private nint Own(nint value)
        {
            // A null CF object means allocation failed. Throwing here stops a null from reaching a
            // dictionary or a Keychain call; status 0 marks that no Keychain status applies.
            if (value == nint.Zero)
            {
                throw new NativeSecretStoreException(
                    "CoreFoundation could not allocate what the macOS Keychain needed.", 0);
            }
            _owned.Add(value);
            return value;
        }

        private readonly List<nint> _owned = [];
    }
}
