namespace Allalin.Core;

/// <summary>The DNS record types discovery reads and writes, by their wire values (RFC 1035, RFC 2782, RFC 3596).</summary>
internal enum MdnsRecordType : ushort
{
    A = 1,
    Ptr = 12,
    Txt = 16,
    Aaaa = 28,
    Srv = 33,

    /// <summary>"*": valid only in a question, asking for every type the name has.</summary>
    Any = 255,
}
