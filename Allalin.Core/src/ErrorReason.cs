/*
 * Classifies why an operation failed; Unknown, value zero, is the default.
 */
namespace Allalin.Core;

public enum ErrorReason
{
    Unknown,
    AuthFailure,
    NetworkFailure,
    PermissionDenied,
    NotFound,
    RangeNotSatisfiable,
    IntegrityFailure,
}
