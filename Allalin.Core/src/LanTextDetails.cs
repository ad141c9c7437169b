/*
 * Values TryReadText parses from a peer's TXT entries, with the id lowercased.
 */
namespace Allalin.Core;

internal sealed record LanTextDetails(
    string Id,
    string? Name,
    int ProtocolVersion,
    int MinimumProtocolVersion);
