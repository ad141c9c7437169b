/*
 * Declares P/Invoke entry points into CoreFoundation and the Security framework, loaded by
 * absolute framework path, and the OSStatus codes the SecItem calls return. Callers encode strings
 * and bytes as CF objects, put them into a CFDictionary query, and pass that query to the SecItem
 * functions. Returned data is read through CFDataGetBytePtr and CFDataGetLength. Each object
 * obtained from a Create function or from SecItemCopyMatching is owned by the caller and must be
 * freed with CFRelease.
 */
using System.Runtime.InteropServices;

namespace Allalin.Security;

/// <summary>
/// A thin wrapper over two Apple frameworks that ship with every Mac:
/// <c>Security.framework</c> (the Keychain) and <c>CoreFoundation.framework</c>
/// (which it is built on, and which is the easiest way to hand it a small
/// dictionary describing a query).
/// </summary>
internal static partial class MacKeychainNativeMethods
{
    internal const string SecurityFramework = "/System/Library/Frameworks/Security.framework/Security";
    internal const string CoreFoundationFramework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Tells CFStringCreateWithCString to read its NUL-terminated input bytes as UTF-8.
    /// </summary>
    internal const uint CfStringEncodingUtf8 = 0x08000100;

    // OSStatus results of interest.
    internal const int ErrSecSuccess = 0;
    /// <summary>
    /// Zero means success, and the other codes are negative OSStatus values that callers can tell
    /// apart.
    /// </summary>
    internal const int ErrSecUserCanceled = -128;
    internal const int ErrSecNotAvailable = -25291;
    internal const int ErrSecReadOnly = -25292;
    internal const int ErrSecAuthFailed = -25293;
    internal const int ErrSecNoSuchKeychain = -25294;
    internal const int ErrSecDuplicateItem = -25299;
    internal const int ErrSecItemNotFound = -25300;
    internal const int ErrSecInteractionNotAllowed = -25308;
    internal const int ErrSecMissingEntitlement = -34018;

    // CoreFoundation ------------------------------------------------------------

    [LibraryImport(CoreFoundationFramework)]
    internal static unsafe partial nint CFStringCreateWithCString(nint allocator, byte* text, uint encoding);

    [LibraryImport(CoreFoundationFramework)]
    internal static unsafe partial nint CFDataCreate(nint allocator, byte* bytes, nint length);

    /// <summary>
    /// The pointer refers to the CFData's own buffer, so copy the bytes before calling CFRelease on
    /// it.
    /// </summary>
    [LibraryImport(CoreFoundationFramework)]
    internal static unsafe partial byte* CFDataGetBytePtr(nint data);

    [LibraryImport(CoreFoundationFramework)]
    internal static partial nint CFDataGetLength(nint data);

    /// <summary>
    /// The two callback arguments are addresses of CoreFoundation callback structures, and passing
    /// zero means the entries are neither retained nor released by the dictionary.
    /// </summary>
    [LibraryImport(CoreFoundationFramework)]
    internal static unsafe partial nint CFDictionaryCreate(
        nint allocator,
        nint* keys,
        nint* values,
        nint count,
        nint keyCallBacks,
        nint valueCallBacks);

    [LibraryImport(CoreFoundationFramework)]
    internal static partial void CFRelease(nint value);

    // Security.framework --------------------------------------------------------

    [LibraryImport(SecurityFramework)]
    internal static partial int SecItemAdd(nint attributes, nint result);

    /// <summary>
    /// On success, result receives a new reference that the caller must pass to CFRelease.
    /// </summary>
    [LibraryImport(SecurityFramework)]
    internal static unsafe partial int SecItemCopyMatching(nint query, nint* result);

    [LibraryImport(SecurityFramework)]
    internal static partial int SecItemUpdate(nint query, nint attributesToUpdate);

    [LibraryImport(SecurityFramework)]
    internal static partial int SecItemDelete(nint query);
}
