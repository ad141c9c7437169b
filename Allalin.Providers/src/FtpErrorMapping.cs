using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using FluentFTP;
using FluentFTP.Exceptions;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// The shared, pure ladder an FTP provider runs an exception through: which
/// <see cref="FailureScope"/> it is, and which portable <see cref="ErrorReason"/> it means.
/// </summary>
/// <remarks>
/// <para>Pure mappings over FluentFTP's exception types, testable without a live server. The reply
/// code attached to a <c>FluentFTP.Exceptions.FtpCommandException</c> is RFC 959's three-digit
/// reply.</para>
/// <para>Why a ladder rather than a single check: FluentFTP wraps failures, so the exception that
/// names the real cause may be buried several <c>InnerException</c> levels down.</para>
/// </remarks>
public static class FtpErrorMapping
{
    /// <summary>How many <c>InnerException</c> hops the walk follows before giving up.</summary>
    /// <remarks>
    /// The bound exists so a pathologically long or cyclic chain cannot loop the walk forever.
    /// </remarks>
    public const int ChainDepthLimit = 8;

    // -- RFC 959 reply codes ---------------------------------------------------------
    // Kept as named string constants because FluentFTP stores the completion code as a string.

    /// <summary>The scope of <paramref name="exception"/>, found by walking its inner exceptions.</summary>
    public static FailureScope ToFailureScope(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var current = exception;
        // Each hop tests the current exception before moving inward, so an outer match wins over a
        // deeper one.
        for (var hop = 0; current is not null && hop < ChainDepthLimit; current = current.InnerException, hop++)
        {
            // Tested first so a socket or TLS failure wrapped inside a FluentFTP exception is
            // still classed as the operation failing.
            if (IsTransportFailure(current))
            {
                return FailureScope.Provider;
            }

            if (current is FtpCommandException or FtpSecurityNotAvailableException
                or FtpInvalidCertificateException)
            {
                // A command's reply, a TLS mode the server does not offer, or an invalid server
                // certificate are all the server answering.
                return FailureScope.Provider;
            }

            if (current is FtpMissingSocketException)
            {
                // Missing the server's data socket is a service/resource issue.
                return FailureScope.Provider;
            }
        }

        return FailureScope.Provider;
    }

    /// <summary>The portable reason for <paramref name="exception"/>, found by walking its inner exceptions.</summary>
    public static ErrorReason ToErrorReason(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var current = exception;
        for (var hop = 0; current is not null && hop < ChainDepthLimit; current = current.InnerException, hop++)
        {
            // Transport failures, including AuthenticationException from the TLS handshake, come
            // out Transient and not AuthenticationFailed, which is kept for the FTP login itself.
            if (IsTransportFailure(current))
            {
                return ErrorReason.NetworkFailure;
            }

            if (current is FtpAuthenticationException)
            {
                return ErrorReason.AuthFailure;
            }

            if (current is FtpCommandException commandException)
            {
                // The first command reply found decides; no deeper exception is inspected once one
                // is reached.
                return FromReplyCode(commandException);
            }

            if (current is FtpMissingObjectException)
            {
                return ErrorReason.NotFound;
            }

            if (current is FtpMissingSocketException)
            {
                // Cannot reach the path to do the work — a service or resource availability
                // problem.
                return ErrorReason.NetworkFailure;
            }
        }

        return ErrorReason.Unknown;
    }

    /// <summary>
    /// The reply code the first <c>FluentFTP.Exceptions.FtpCommandException</c> in
    /// <paramref name="exception"/>'s <c>InnerException</c> chain carries, or <c>null</c> when no
    /// command reply was found within <see cref="ChainDepthLimit"/>.
    /// </summary>
    public static string? CompletionCodeOf(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var current = exception;
        for (var hop = 0; current is not null && hop < ChainDepthLimit; current = current.InnerException, hop++)
        {
            // An empty completion code is skipped and the walk carries on, so only a non-empty
            // code is ever returned.
            if (current is FtpCommandException and { CompletionCode: { Length: > 0 } code })
            {
                return code;
            }
        }

        return null;
    }

    private static ErrorReason FromReplyCode(FtpCommandException exception)
    {
        // A null code becomes empty, which matches no set and fails IsTransientCode, so it ends as
        // Unknown unless ResponseType says transient.
        var code = exception.CompletionCode ?? string.Empty;

        if (AuthCodes.Contains(code))
        {
            return ErrorReason.AuthFailure;
        }

        // Checked before the permission codes, so 550 always maps to NotFound even though it may
        // also mean no access.
        if (code == FileUnavailableCode)
        {
            // 550 is "file unavailable (e.g., file not found, no access)".
            return ErrorReason.NotFound;
        }

        if (PermissionCodes.Contains(code))
        {
            return ErrorReason.PermissionDenied;
        }

        // FluentFTP's own response type is trusted first; the code parse below covers a 4xx code
        // whose type was not set.
        if (exception.ResponseType == FtpResponseType.TransientNegativeCompletion)
        {
            return ErrorReason.NetworkFailure;
        }

        if (!IsTransientCode(code))
        {
            // A reply that names neither an identity, a path nor a permission, and is not 4xx,
            // cannot be classified further.
            return ErrorReason.Unknown;
        }

        // A transient reply (4xx): try again after a delay. 421 (service not available, closing
        // control connection) is the closest thing FTP has to "the remote needs a moment".
        return ErrorReason.NetworkFailure;
    }

    /// <summary>
    /// NumberStyles.None refuses signs and spaces, so only three plain digits from 400 to 499
    /// count, e.g. "421" but not " 42".
    /// </summary>
    private static bool IsTransientCode(string code) =>
        code.Length == 3 &&
        int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) &&
        parsed is >= 400 and < 500;

    /// <summary>
    /// OperationCanceledException is here too, so a cancellation is reported as a transient
    /// operation failure.
    /// </summary>
    private static bool IsTransportFailure(Exception exception) =>
        exception is SocketException or IOException or TimeoutException or
            OperationCanceledException or HttpRequestException or AuthenticationException;

    // RFC 959: "530 Not logged in", "332 Need account for login", "532 Need account for storing
    // files".
    private static readonly HashSet<string> AuthCodes = new(StringComparer.Ordinal)
    {
        NotLoggedInCode,
        NeedAccountCode,
        NeedAccountToStoreCode,
    };

    // RFC 959: "551 Page type unknown", "552 Exceeded storage allocation", "553 File
    // name not allowed".
    private static readonly HashSet<string> PermissionCodes = new(StringComparer.Ordinal)
    {
        PageTypeUnknownCode,
        ExceededStorageAllocationCode,
        FileNameNotAllowedCode,
    };

    /// <summary>RFC 959: "530 Not logged in."</summary>
    public const string NotLoggedInCode = "530";

    /// <summary>RFC 959: "332 Need account for login."</summary>
    public const string NeedAccountCode = "332";

    /// <summary>RFC 959: "532 Need account for storing files."</summary>
    public const string NeedAccountToStoreCode = "532";

    /// <summary>
    /// "550 Requested action not taken. File unavailable (e.g., file not found, no access)."
    /// </summary>
    public const string FileUnavailableCode = "550";

    /// <summary>RFC 959: "551 Requested action aborted: page type unknown."</summary>
    public const string PageTypeUnknownCode = "551";

    /// <summary>RFC 959: "552 Requested file action aborted: exceeded storage allocation."</summary>
    public const string ExceededStorageAllocationCode = "552";

    /// <summary>RFC 959: "553 Requested action not taken: file name not allowed."</summary>
    public const string FileNameNotAllowedCode = "553";
}
