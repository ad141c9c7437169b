using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using Google;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Cloud.Storage.V1;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Translates Google's client-library exceptions into the provider-neutral <see cref="ErrorReason"/>.
/// A static class since the inputs are exception types rather than an instance state.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="GoogleApiException"/> carries an <see cref="HttpStatusCode"/> and a parsed error whose
/// reason names what the request met — <c>notFound</c>, <c>forbidden</c>, <c>rateLimitExceeded</c>.
/// The reason is read alongside the status, since the same status can stand for different failures.
/// </para>
/// <para>
/// <see cref="Exception.InnerException"/> is walked when the top type is a wrapper, and the message
/// text is never reasoned from.
/// </para>
/// </remarks>
public static class GcsErrorMapping
{
    /// <summary>
    /// The most <see cref="Exception.InnerException"/> links this mapping will read.
    /// </summary>
    /// <remarks>
    /// It exists so a pathologically cyclic chain cannot hang a status query.
    /// </remarks>
    public const int ChainDepthLimit = 8;

    /// <summary>
    /// Reasons that mean the caller's identity was refused; under 400 or 403 a match here outranks
    /// the status, and under any unsettled status it decides the outcome.
    /// </summary>
    private static readonly HashSet<string> AuthReasons = new(StringComparer.Ordinal)
    {
        "accountDisabled",
        "authError",
        "credentialsMissing",
        "expired",
        "invalidCredentials",
        "required",
        "unauthorized",
    };

    /// <summary>
    /// Reasons that mean an authenticated caller may not do this; only consulted after the status
    /// switch, since a plain 403 already lands on PermissionDenied.
    /// </summary>
    private static readonly HashSet<string> PermissionReasons = new(StringComparer.Ordinal)
    {
        "accessNotConfigured",
        "forbidden",
        "insufficientPermissions",
        "servingLimitExceeded",
    };

    private static readonly HashSet<string> NotFoundReasons = new(StringComparer.Ordinal)
    {
        "notFound",
    };

    /// <summary>
    /// Reasons worth retrying; a 403 carrying one of these is rate limiting rather than a refusal,
    /// so it maps to ServiceTemporarilyUnavailable instead of PermissionDenied.
    /// </summary>
    private static readonly HashSet<string> TransientReasons = new(StringComparer.Ordinal)
    {
        "backendError",
        "internalError",
        "quotaExceeded",
        "rateLimitExceeded",
        "userRateLimitExceeded",
    };

    /// <summary>
    /// Classifies what to say about a failure: <see cref="FailureScope.Endpoint"/> for a failure to
    /// reach Google, <see cref="FailureScope.Endpoint"/> for a request that ended without an answer from
    /// the service, and <see cref="FailureScope.Provider"/> for one of the service's answers, a failed
    /// upload check or a refused token.
    /// </summary>
    /// <param name="exception">The exception to classify.</param>
    /// <returns>The scope of the advice the UI should show.</returns>
    public static FailureScope ToFailureScope(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var current = exception;
        // Walks outward to inward and stops at the first link it recognises, so an outer wrapper's
        // type wins over anything deeper; past ChainDepthLimit links the fallback below applies.
        for (var depth = 0; current is not null && depth < ChainDepthLimit; current = current.InnerException, depth++)
        {
            // Checked before the transport test so an upload check failure is reported against the
            // operation even if it also matches a transport type.
            if (current is UploadValidationException)
            {
                // The service's own check disagreed with what was sent: a report that belongs with the
                // operation.
                return FailureScope.Provider;
            }

            // Transport types are tested before GoogleApiException, so a wrapper of either kind is
            // judged by whichever appears first in the chain.
            if (IsTransportFailure(current))
            {
                return FailureScope.Endpoint;
            }

            if (current is GoogleApiException apiException)
            {
                // A GoogleApiException with no status and no parsed error means no answer came
                // back, which is a network matter rather than the operation's.
                return HasServiceResponse(apiException)
                    ? FailureScope.Provider
                    : FailureScope.Endpoint;
            }

            if (current is TokenResponseException)
            {
                return FailureScope.Provider;
            }
        }

        // An unrecognised chain, or one longer than ChainDepthLimit, is treated as a failure to
        // reach the service.
        return FailureScope.Endpoint;
    }

    /// <summary>
    /// Maps a Google Cloud Storage failure to the neutral reason code. An exception this module cannot
    /// place answers <see cref="ErrorReason.Unknown"/>.
    /// </summary>
    /// <param name="exception">The exception to classify.</param>
    /// <returns>The neutral reason code.</returns>
    public static ErrorReason ToErrorReason(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var current = exception;
        // Same walk and same order of tests as ToFailureScope, so the scope and the reason for one
        // exception always come from the same link.
        for (var depth = 0; current is not null && depth < ChainDepthLimit; current = current.InnerException, depth++)
        {
            if (current is UploadValidationException)
            {
                // An upload check failure is reported as temporary, so callers treat it as
                // retryable.
                return ErrorReason.NetworkFailure;
            }

            if (IsTransportFailure(current))
            {
                return ErrorReason.NetworkFailure;
            }

            if (current is GoogleApiException apiException)
            {
                // Without a service answer there is no status or reason to map, so the failure
                // counts as temporary like a transport failure.
                return HasServiceResponse(apiException)
                    ? FromApiException(apiException)
                    : ErrorReason.NetworkFailure;
            }

            if (current is TokenResponseException)
            {
                return ErrorReason.AuthFailure;
            }
        }

        return ErrorReason.Unknown;
    }

    /// <summary>
    /// <see langword="True"/> when the service actually answered with something to classify, as opposed
    /// to the request never completing at all.
    /// </summary>
    private static bool HasServiceResponse(GoogleApiException exception) =>
        exception.HttpStatusCode != default || exception.Error is not null;

    /// <summary>
    /// OperationCanceledException is included, so a cancellation anywhere in the chain classifies
    /// as a connection failure and a temporary reason.
    /// </summary>
    private static bool IsTransportFailure(Exception exception) =>
        exception is HttpRequestException
            or SocketException
            or WebException
            or TimeoutException
            or OperationCanceledException
            or AuthenticationException
            or IOException;

    /// <summary>
    /// Classifies a service response by its HTTP status, then by the reason the service sent.
    /// </summary>
    /// <remarks>
    /// <c>400</c> and <c>403</c> are mixed bags, so for those the reason decides within the status; a
    /// status the switch does not settle falls through to the reason clusters.
    /// </remarks>
    private static ErrorReason FromApiException(GoogleApiException exception)
    {
        // Empty when the service sent no reason; no reason set holds the empty string, so only the
        // status can then decide.
        var reason = FirstReasonOf(exception);

        switch (exception.HttpStatusCode)
        {
            // A 400 is only an authentication failure when the reason says so; any other 400 falls
            // through to the reason clusters below.
            case HttpStatusCode.BadRequest when AuthReasons.Contains(reason):
                return ErrorReason.AuthFailure;
            case HttpStatusCode.Unauthorized:
                return ErrorReason.AuthFailure;
            // Case order matters for 403: auth reasons first, then transient ones, and only then
            // the plain PermissionDenied catch-all.
            case HttpStatusCode.Forbidden when AuthReasons.Contains(reason):
                return ErrorReason.AuthFailure;
            case HttpStatusCode.Forbidden when TransientReasons.Contains(reason):
                return ErrorReason.NetworkFailure;
            // Any 403 not caught above ends here, so PermissionReasons is never reached for a 403.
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

        // Reached for statuses the switch leaves open, such as an unmatched 400 or a 409, where
        // the reason alone decides.
        if (AuthReasons.Contains(reason))
        {
            return ErrorReason.AuthFailure;
        }

        if (PermissionReasons.Contains(reason))
        {
            return ErrorReason.PermissionDenied;
        }

        if (NotFoundReasons.Contains(reason))
        {
            return ErrorReason.NotFound;
        }

        if (TransientReasons.Contains(reason))
        {
            return ErrorReason.NetworkFailure;
        }

        // The range reason is matched by name here because a 416 status is already settled by the
        // switch; this catches it under other statuses.
        return reason == "requestedRangeNotSatisfiable"
            ? ErrorReason.RangeNotSatisfiable
            : ErrorReason.Unknown;
    }

    /// <summary>
    /// The first non-empty reason the service sent, or the empty string when there is none.
    /// </summary>
    private static string FirstReasonOf(GoogleApiException exception)
    {
        // Error or its list can be absent when the response body could not be parsed.
        var errors = exception.Error?.Errors;
        if (errors is null || errors.Count == 0)
        {
            return string.Empty;
        }

        // Skips entries without a reason, so a blank first entry does not hide a meaningful second
        // one.
        foreach (var error in errors)
        {
            if (!string.IsNullOrEmpty(error.Reason))
            {
                return error.Reason;
            }
        }

        return string.Empty;
    }
}
