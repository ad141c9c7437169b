using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using Amazon.Runtime;
using Amazon.S3;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// How an AWS SDK failure reads in Allalin's vocabulary. Both methods walk the chain by the same
/// rules, so a change to one belongs in the other.
/// </summary>
public static class S3ErrorMapping
{
    public const int ChainDepthLimit = 8;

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

            // A status of 0 means no answer came back, so the failure never reached the service.
            if (current is AmazonServiceException service && service.StatusCode != 0)
            {
                return FailureScope.Provider;
            }
        }

        return FailureScope.Unknown;
    }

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

            if (current is AmazonServiceException service && service.StatusCode != 0)
            {
                return FromServiceFailure(service);
            }
        }

        return ErrorReason.Unknown;
    }

    private static ErrorReason FromServiceFailure(AmazonServiceException exception)
    {
        var code = exception.ErrorCode ?? string.Empty;
        if (AuthErrorCodes.Contains(code))
        {
            return ErrorReason.AuthFailure;
        }

        return exception.StatusCode switch
        {
            HttpStatusCode.Unauthorized => ErrorReason.AuthFailure,
            HttpStatusCode.Forbidden => ErrorReason.PermissionDenied,
            HttpStatusCode.NotFound => ErrorReason.NotFound,
            HttpStatusCode.RequestedRangeNotSatisfiable => ErrorReason.RangeNotSatisfiable,
            HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => ErrorReason.NetworkFailure,
            _ when (int)exception.StatusCode >= 500 => ErrorReason.NetworkFailure,
            _ => code is "SlowDown" or "RequestTimeout" ? ErrorReason.NetworkFailure : ErrorReason.Unknown,
        };
    }

    /// <summary>S3 answers a wrong key or signature with these codes, often under 403.</summary>
    private static readonly HashSet<string> AuthErrorCodes = new(StringComparer.Ordinal)
    {
        "InvalidAccessKeyId",
        "SignatureDoesNotMatch",
        "ExpiredToken",
        "InvalidToken",
        "TokenRefreshRequired",
    };

    private static bool IsTransportFailure(Exception exception) => exception
        is HttpRequestException
        or SocketException
        or WebException
        or TimeoutException
        or AuthenticationException
        or IOException
        or OperationCanceledException;
}

/// <summary>
/// A <see cref="ProviderException"/> raised for S3 failures, carrying the shared
/// <see cref="ErrorReason"/> and <see cref="ProviderException.Scope"/>.
/// </summary>
public sealed class S3ProviderException : ProviderException
{
    public S3ProviderException(
        ErrorReason reason,
        string message,
        Exception? innerException = null,
        FailureScope scope = FailureScope.Provider)
        : base(reason, message, innerException, scope)
    {
    }

    /// <summary>Whether the failure says the multipart upload it was about no longer exists.</summary>
    public static bool IsSessionGone(Exception exception) =>
        exception is AmazonS3Exception { ErrorCode: "NoSuchUpload" } or AmazonS3Exception { StatusCode: HttpStatusCode.NotFound };
}
