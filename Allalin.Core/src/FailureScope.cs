/*
 * Says where a failure lies; Unknown, value zero, is the default.
 */
namespace Allalin.Core;

public enum FailureScope
{
    Unknown,
    LocalNetwork,
    Endpoint,
    Provider,
}
