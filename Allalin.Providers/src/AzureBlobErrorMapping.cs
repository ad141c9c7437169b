/*
 * Sorts exceptions raised by Azure Blob Storage calls into a failure scope and an error reason.
 * Both public methods walk the exception and its inner exceptions in the same order, so for a
 * given exception they stop at the same link. A transport exception or a RequestFailedException
 * with no status and no inner exception means the endpoint could not be reached. A
 * RequestFailedException carrying a status is classified by HTTP status first and then by the
 * service error code.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using Azure;
using Allalin.Core;

namespace Allalin.Providers;

public static class AzureBlobErrorMapping
{
    /// <summary>
    /// At most this many exceptions are examined (depths 0 to 7); anything nested deeper yields
    /// Unknown.
    /// </summary>
    public const int ChainDepthLimit = 8;

    /// <summary>
    /// Endpoint means no service response was obtained, Provider means the service answered with an
    /// error status, and Unknown means neither was found within the depth limit.
    /// </summary>
    public static FailureScope ToFailureScope(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var current = exception;
        for (var depth = 0; current is not null && depth < ChainDepthLimit; current = current.InnerException, depth++)
        {
            if (IsTransportFailure(current))
            {
                return FailureScope.Endpoint;
            }

            if (current is RequestFailedException requestFailed)
            {
                // A non-zero status means the service replied, so the failure belongs to the
                // provider even if an inner exception exists.
                if (HasServiceResponse(requestFailed))
                {
                    return FailureScope.Provider;
                }

                // With status 0 and an inner exception, the loop moves on so that the inner cause
                // decides the result.
                if (requestFailed.InnerException is null)
                {
                    return FailureScope.Endpoint;
                }
            }
        }

        return FailureScope.Unknown;
    }

    /// <summary>
    /// Mirrors ToFailureScope link for link; only a RequestFailedException with a status is broken
    /// down further.
    /// </summary>
    public static ErrorReason ToErrorReason(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var current = exception;
        for (var depth = 0; current is not null && depth < ChainDepthLimit; current = current.InnerException, depth++)
        {
            if (IsTransportFailure(current))
            {
                return ErrorReason.NetworkFailure;
            }

            if (current is RequestFailedException requestFailed)
            {
                if (HasServiceResponse(requestFailed))
                {
                    return FromRequestFailure(requestFailed);
                }

                if (requestFailed.InnerException is null)
                {
                    return ErrorReason.NetworkFailure;
                }
            }
        }

        return ErrorReason.Unknown;
    }

    private static bool HasServiceResponse(RequestFailedException exception) => exception.Status != 0;

    /// <summary>
    /// OperationCanceledException also matches its subclasses, such as TaskCanceledException from
    /// timed-out HTTP calls.
    /// </summary>
    private static bool IsTransportFailure(Exception exception) => exception
        is HttpRequestException
        or SocketException
        or WebException
        or TimeoutException
        or OperationCanceledException
        or AuthenticationException
        or IOException;

    /// <summary>
    /// The status switch decides first; a status it does not list falls through to the error-code
    /// sets, so a 409 with code BlobNotFound still maps to NotFound.
    /// </summary>
    private static ErrorReason FromRequestFailure(RequestFailedException exception)
    {
        // A missing code becomes empty, which matches no set entry and no literal below, so only
        // the status can classify it.
        var code = exception.ErrorCode ?? string.Empty;

        switch ((HttpStatusCode)exception.Status)
        {
            case HttpStatusCode.BadRequest when AuthErrorCodes.Contains(code):
            // A 401 is an auth failure whatever the code, while a 400 counts only with an auth
            // code; any other 400 falls through to the code checks.
            case HttpStatusCode.Unauthorized:
                return ErrorReason.AuthFailure;

            case HttpStatusCode.Forbidden when AuthErrorCodes.Contains(code):
                return ErrorReason.AuthFailure;

            // Reached only when the 403 guard above failed, so the code was not an auth code.
            case HttpStatusCode.Forbidden:
                return ErrorReason.PermissionDenied;

            case HttpStatusCode.NotFound:
                return ErrorReason.NotFound;

            case HttpStatusCode.RequestedRangeNotSatisfiable:
                return ErrorReason.RangeNotSatisfiable;

            case HttpStatusCode.RequestTimeout:
            case HttpStatusCode.TooManyRequests:
            case HttpStatusCode.InternalServerError:
            case HttpStatusCode.NotImplemented:
            case HttpStatusCode.BadGateway:
            case HttpStatusCode.ServiceUnavailable:
            case HttpStatusCode.GatewayTimeout:
                return ErrorReason.NetworkFailure;
        }

        // The code sets are checked in a fixed order, so a code listed in several sets takes the
        // first match.
        if (AuthErrorCodes.Contains(code)) return ErrorReason.AuthFailure;
        if (PermissionErrorCodes.Contains(code)) return ErrorReason.PermissionDenied;
        if (NotFoundErrorCodes.Contains(code)) return ErrorReason.NotFound;
        if (code == "InvalidRange") return ErrorReason.RangeNotSatisfiable;
        if (TransientErrorCodes.Contains(code)) return ErrorReason.NetworkFailure;

        return ErrorReason.Unknown;
    }

    private static readonly HashSet<string> AuthErrorCodes = new(StringComparer.Ordinal)
    {
        "AuthenticationFailed",
        "AuthorizationFailure",
        "InvalidAuthenticationInfo",
        "NoAuthenticationInformation",
    };

    private static readonly HashSet<string> PermissionErrorCodes = new(StringComparer.Ordinal)
    {
        "AccountIsDisabled",
        "AuthorizationPermissionMismatch",
        "AuthorizationProtocolMismatch",
        "AuthorizationResourceTypeMismatch",
        "AuthorizationServiceMismatch",
        "AuthorizationSourceIPMismatch",
        "InsufficientAccountPermissions",
        "UnauthorizedBlobOverwrite",
    };

    private static readonly HashSet<string> NotFoundErrorCodes = new(StringComparer.Ordinal)
    {
        "BlobNotFound",
        "ContainerNotFound",
        "ResourceNotFound",
    };

    private static readonly HashSet<string> TransientErrorCodes = new(StringComparer.Ordinal)
    {
        "InternalError",
        "OperationTimedOut",
        "ServerBusy",
        "SnaphotOperationRateExceeded",
        "SnapshotOperationRateExceeded",
    };
}
