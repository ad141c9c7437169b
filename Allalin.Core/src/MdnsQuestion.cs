namespace Allalin.Core;

/// <summary>One question of a Multicast DNS query (RFC 6762 §5).</summary>
/// <param name="Name">The name asked about.</param>
/// <param name="Type">The record type asked for, or <see cref="MdnsRecordType.Any"/>.</param>
/// <param name="UnicastResponse">The QU bit: the asker would like the answer sent to it directly (§5.4).</param>
internal sealed record MdnsQuestion(MdnsName Name, MdnsRecordType Type, bool UnicastResponse = false);
