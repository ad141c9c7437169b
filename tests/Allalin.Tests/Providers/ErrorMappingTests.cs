/*
 * Checks that each provider's error mapping turns a failure thrown by its client library into an
 * ErrorReason. Each theory builds the exception type that library throws and sets only the fields
 * a mapping could read: status, reply code, error code or reason string. It then compares the
 * mapped reason with the expected one. SFTP rows come from a TheoryData property and the rest from
 * inline rows. The cloud drive rows call ReasonFor on a provider instance instead of a static
 * mapping class.
 */
using System.Net;
using System.Net.Sockets;
using Amazon.S3;
using Azure;
using FluentFTP.Exceptions;
using Google;
using Google.Apis.Requests;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using Allalin.Core;
using Allalin.Providers;
using Xunit;

namespace Allalin.Tests.Providers;

/// <summary>
/// Each library's failures read in Allalin's reasons, which decide whether a transfer is tried again
/// (a network failure) or stops (a refusal a retry cannot change).
/// </summary>
public class ErrorMappingTests
{
    /// <summary>
    /// SFTP failures are told apart by exception type. The fourth row hides an
    /// SshConnectionException inside an unrelated wrapper and still expects NetworkFailure, so the
    /// mapping has to reach the inner exception. A bare SocketException also counts as a network
    /// failure.
    /// </summary>
    public static TheoryData<Exception, ErrorReason> SftpFailures => new()
    {
        { new SftpPathNotFoundException("No such file"), ErrorReason.NotFound },
        { new SftpPermissionDeniedException("Permission denied"), ErrorReason.PermissionDenied },
        { new SshAuthenticationException("Permission denied (password)."), ErrorReason.AuthFailure },
        { new InvalidOperationException("wrapped", new SshConnectionException("Connection reset")), ErrorReason.NetworkFailure },
        { new SocketException((int)SocketError.ConnectionRefused), ErrorReason.NetworkFailure },
    };

    [Theory]
    [MemberData(nameof(SftpFailures))]
    public void Sftp(Exception failure, ErrorReason reason) => Assert.Equal(reason, SftpErrorMapping.ToErrorReason(failure));

    /// <summary>
    /// FTP is judged by the reply code string alone. 530 is expected as an authentication failure,
    /// 550 as not found, 553 as permission denied and 421 as a network failure. 500 matches none of
    /// these and is expected as Unknown.
    /// </summary>
    [Theory]
    [InlineData("530", ErrorReason.AuthFailure)]
    [InlineData("550", ErrorReason.NotFound)]
    [InlineData("553", ErrorReason.PermissionDenied)]
    [InlineData("421", ErrorReason.NetworkFailure)]
    [InlineData("500", ErrorReason.Unknown)]
    public void Ftp_by_reply_code(string code, ErrorReason reason) =>
        Assert.Equal(reason, FtpErrorMapping.ToErrorReason(new FtpCommandException(code, "reply")));

    /// <summary>
    /// The two Forbidden rows differ only in the first error's reason string. rateLimitExceeded
    /// must come out as a network failure, so it is retried, while forbidden is a refusal.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "", ErrorReason.AuthFailure)]
    [InlineData(HttpStatusCode.Forbidden, "rateLimitExceeded", ErrorReason.NetworkFailure)]
    [InlineData(HttpStatusCode.Forbidden, "forbidden", ErrorReason.PermissionDenied)]
    [InlineData(HttpStatusCode.NotFound, "notFound", ErrorReason.NotFound)]
    [InlineData(HttpStatusCode.RequestedRangeNotSatisfiable, "", ErrorReason.RangeNotSatisfiable)]
    public void Cloud_storage_by_status_and_reason(HttpStatusCode status, string why, ErrorReason reason)
    {
        // The status goes into both HttpStatusCode and Error.Code. Errors holds a single
        // SingleError whose Reason is the row's string, which is empty where the status alone
        // should decide.
        var failure = new GoogleApiException("storage", "refused")
        {
            HttpStatusCode = status,
            Error = new RequestError { Code = (int)status, Errors = [new SingleError { Reason = why }] },
        };

        Assert.Equal(reason, GcsErrorMapping.ToErrorReason(failure));
    }

    /// <summary>
    /// One status can split by error code: 403 becomes an authentication or a permission failure. A
    /// status of 0 with a null code is expected as NetworkFailure.
    /// </summary>
    [Theory]
    [InlineData(403, "AuthenticationFailed", ErrorReason.AuthFailure)]
    [InlineData(403, "AuthorizationPermissionMismatch", ErrorReason.PermissionDenied)]
    [InlineData(404, "BlobNotFound", ErrorReason.NotFound)]
    [InlineData(416, "InvalidRange", ErrorReason.RangeNotSatisfiable)]
    [InlineData(503, "ServerBusy", ErrorReason.NetworkFailure)]
    [InlineData(0, null, ErrorReason.NetworkFailure)]
    public void Azure_blob_by_status_and_code(int status, string? code, ErrorReason reason) =>
        Assert.Equal(reason, AzureBlobErrorMapping.ToErrorReason(new RequestFailedException(status, "refused", code, null)));

    /// <summary>
    /// S3 also splits 403 by ErrorCode: a signature mismatch is an authentication failure and
    /// AccessDenied is a permission refusal. SlowDown under 503 is a network failure.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "SignatureDoesNotMatch", ErrorReason.AuthFailure)]
    [InlineData(HttpStatusCode.Forbidden, "AccessDenied", ErrorReason.PermissionDenied)]
    [InlineData(HttpStatusCode.NotFound, "NoSuchKey", ErrorReason.NotFound)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "SlowDown", ErrorReason.NetworkFailure)]
    public void S3_by_status_and_code(HttpStatusCode status, string code, ErrorReason reason) =>
        Assert.Equal(reason, S3ErrorMapping.ToErrorReason(new AmazonS3Exception("refused") { StatusCode = status, ErrorCode = code }));

    /// <summary>
    /// All three Conflict rows differ only by code, so ReasonFor has to match path-prefixed codes
    /// such as path/not_found. path/insufficient_space is expected as PermissionDenied, and a 416
    /// with no code still gives RangeNotSatisfiable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Conflict, "path/not_found", ErrorReason.NotFound)]
    [InlineData(HttpStatusCode.Conflict, "path/insufficient_space", ErrorReason.PermissionDenied)]
    [InlineData(HttpStatusCode.Conflict, "too_many_write_operations", ErrorReason.NetworkFailure)]
    [InlineData(HttpStatusCode.Unauthorized, "expired_access_token", ErrorReason.AuthFailure)]
    [InlineData(HttpStatusCode.RequestedRangeNotSatisfiable, null, ErrorReason.RangeNotSatisfiable)]
    public void Cloud_drive_refusals(HttpStatusCode status, string? code, ErrorReason reason) =>
        Assert.Equal(reason, new DropboxProvider().ReasonFor(status, code));
}
