using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// One SSH server's public key - the thing that proves, before a single byte of authentication, that
/// the server at this address is the one that was trusted.
/// </summary>
/// <remarks>
/// The key is held as the bytes the server sent - base64 on the wire, SSH.NET's
/// <see cref="HostKeyEventArgs.HostKey"/> raw - and every other form Allalin needs is derived from
/// those bytes: the fingerprint people compare is the SHA-256 of those bytes, and the algorithm name
/// is in those bytes too, which is how a key offered claiming one algorithm but carrying another is
/// recognised rather than taken at its word.
/// </remarks>
public sealed record SshHostKey
{
    /// <summary>The port OpenSSH's default sshd listens on.</summary>
    public const int DefaultPort = 22;

    /// <summary>
    /// The constructor is private, so every instance passes through Create and its checks on host,
    /// port, algorithm and non-empty bytes.
    /// </summary>
    private SshHostKey(string host, int port, string algorithm, string keyBase64)
    {
        Host = host;
        Port = port;
        Algorithm = algorithm;
        KeyBase64 = keyBase64;
    }

    /// <summary>The host name or address, normalised by <see cref="NormalizeHost"/>.</summary>
    public string Host { get; }

    /// <summary>The port the key was presented for.</summary>
    public int Port { get; }

    /// <summary>The key's own name, e.g. <c>ssh-ed25519</c> - read from the key, not from what the server claimed it named it.</summary>
    public string Algorithm { get; }

    /// <summary>The key's bytes, base64.</summary>
    public string KeyBase64 { get; }

    /// <summary>
    /// The SHA-256 fingerprint, in OpenSSH's own display form: <c>SHA256:</c> followed by unpadded
    /// base64 of the digest. This is the form an administrator compares against their
    /// <c>~/.ssh/known_hosts</c>.
    /// </summary>
    public string Fingerprint => FingerprintOf(Convert.FromBase64String(KeyBase64));

    /// <summary>
    /// OpenSSH's <c>known_hosts</c> pattern for this host and port: the bare host on port 22, and
    /// <c>[host]:port</c> anywhere else - one pattern per port, because trust here is never widened
    /// to every server with the same name.
    /// </summary>
    public string HostPattern => PatternFor(Host, Port);

    /// <summary>
    /// Creates a key from the host, port, the offered algorithm name and the raw key bytes - the
    /// shape SSH.NET hands every host-key callback.
    /// </summary>
    /// <remarks>
    /// The algorithm is taken from inside the key, not from <paramref name="offeredAlgorithm"/>: a
    /// client that trusts a key by the name the server offered, without reading the key, is asking a
    /// name for its opinion.
    /// </remarks>
    public static SshHostKey Create(string host, int port, string offeredAlgorithm, ReadOnlySpan<byte> key)
    {
        // An empty key would hash and compare like any other key, so it is refused outright.
        if (key.IsEmpty)
        {
            throw new ArgumentException("A host key cannot be empty.", nameof(key));
        }

        // SSH string: 4-byte big-endian length, then that many bytes - the key's own encoding
        // starts with its algorithm name. Falling back to the offered name keeps a key Allalin
        // cannot parse recognisable rather than unverifiable, and the key is stored either way so
        // no later comparison against it is weakened by what it was labelled.
        var algorithm = AlgorithmInside(key) ?? offeredAlgorithm;
        // The stored base64 is the exact bytes received. Equality and fingerprints never depend on
        // the algorithm label.
        return new SshHostKey(NormalizeHost(host), CheckPort(port), CheckAlgorithm(algorithm), Convert.ToBase64String(key));
    }

    /// <summary>
    /// A key from its stored parts, validated the way <see cref="Create"/> does - so a corrupt state
    /// file is a rejected load, never a key that trusts something neither the host nor the algorithm
    /// names.
    /// </summary>
    public static SshHostKey FromBase64(string host, int port, string algorithm, string keyBase64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyBase64);

        byte[] bytes;
        try
        {
            // Surrounding whitespace from a state file is tolerated. Anything else that is not
            // base64 becomes an ArgumentException rather than a FormatException.
            bytes = Convert.FromBase64String(keyBase64.Trim());
        }
        catch (FormatException)
        {
            throw new ArgumentException("A host key must be base64.", nameof(keyBase64));
        }

        // Create reads the algorithm from inside the bytes. The stored name is only a fallback, so
        // it is compared explicitly below.
        var key = Create(host, port, algorithm, bytes);

        // A stored name that disagrees with the key's own name rejects the load. For example,
        // "ssh-rsa" stored beside ed25519 bytes throws.
        if (!string.Equals(key.Algorithm, CheckAlgorithm(algorithm), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"The host key says it is a {key.Algorithm} key, not {algorithm}.", nameof(algorithm));
        }

        return key;
    }

    /// <summary>
    /// A host name or address, trimmed and lower-cased - and refused when it is not one: a
    /// <c>known_hosts</c> line carrying commas or wildcards would trust more than one host.
    /// </summary>
    public static string NormalizeHost(string host)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);

        var name = host.Trim();

        // These characters would make the value a known_hosts pattern or list rather than one
        // host. For example, "*.example" or "a,b" would match several servers.
        if (name.Any(c => char.IsWhiteSpace(c)
            || (c is '*' or '?' or '!' or '|' or '[' or ']' or ',' or '#')))
        {
            throw new ArgumentException($"'{name}' is not a host name or address.", nameof(host));
        }

        // Lower-casing makes "Host.Example" and "host.example" the same recorded host. IsFor
        // depends on this, because it compares ordinally.
        return name.ToLowerInvariant();
    }

    /// <summary>The <c>known_hosts</c> pattern for <paramref name="host"/> and <paramref name="port"/>.</summary>
    public static string PatternFor(string host, int port)
    {
        var normalized = NormalizeHost(host);
        // Port 22 gives "host". Port 2222 gives "[host]:2222".
        return port == DefaultPort ? normalized : $"[{normalized}]:{port.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// OpenSSH's fingerprint of the key's wire bytes: <c>SHA256:</c> then the SHA-256 digest in
    /// unpadded base64.
    /// </summary>
    public static string FingerprintOf(ReadOnlySpan<byte> key)
        => "SHA256:" + Convert.ToBase64String(SHA256.HashData(key)).TrimEnd('=');

    /// <summary>
    /// Whether this is the trusted key's own host: the same normalised host and the same port.
    /// </summary>
    public bool IsFor(string host, int port)
        => Port == port && string.Equals(Host, NormalizeHost(host), StringComparison.Ordinal);

    /// <summary>
    /// Whether a presented key is the same key - same algorithm, same bytes - regardless of which
    /// host or port either was recorded for.
    /// </summary>
    public bool SameKeyAs(SshHostKey other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Algorithm and bytes must both match. Host and port are handled separately by IsFor in
        // Evaluate.
        return string.Equals(Algorithm, other.Algorithm, StringComparison.Ordinal)
            && string.Equals(KeyBase64, other.KeyBase64, StringComparison.Ordinal); // base64 is case-sensitive
    }

    /// <inheritdoc />
    public override string ToString() => $"{HostPattern} {Algorithm} {Fingerprint}";

    /// <summary>
    /// The algorithm name an SSH public key blob names: its first SSH string.
    /// </summary>
    /// <remarks>
    /// Matched strictly: four big-endian length bytes and that many name bytes, each printable.
    /// Not the longest printable prefix a looser reading would return.
    /// </remarks>
    internal static string? AlgorithmInside(ReadOnlySpan<byte> key)
    {
        if (key.Length < 4)
        {
            return null;
        }

        // An SSH string length is big-endian. For example, 00 00 00 0B followed by the 11 bytes
        // "ssh-ed25519" yields that name.
        var length = BinaryPrimitives.ReadUInt32BigEndian(key);

        // The length is bounded before it is cast to int. Zero, more than 64, or more than the
        // remaining bytes all yield null, so the slice below never runs past the key. Key.Length
        // is at least 4 here, so the subtraction cannot go negative.
        if (length is > 64 or 0 || length > (uint)(key.Length - 4))
        {
            return null;
        }

        var name = key.Slice(4, (int)length);

        foreach (var b in name)
        {
            // Any byte outside 0x21 to 0x7e rejects the whole name rather than truncating it.
            if (b is < 0x21 or > 0x7e) // printable ASCII, no spaces - these are OpenSSH's names
            {
                return null;
            }
        }

        return Encoding.ASCII.GetString(name);
    }

    private static int CheckPort(int port)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        return port;
    }

    private static string CheckAlgorithm(string algorithm)
    {
        // A name containing whitespace would split the space-separated ToString and known_hosts
        // form.
        if (string.IsNullOrWhiteSpace(algorithm) || algorithm.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException("A host key must say what type of key it is.", nameof(algorithm));
        }

        return algorithm;
    }
}

/// <summary>
/// Whether Allalin already trusts the key a server is offering.
/// </summary>
/// <remarks>
/// Three outcomes, and <see cref="Changed"/> is the one that matters most: it means a key is
/// recorded for this host and port and this is a different one - which is what a man in the middle
/// looks like, and is refused with nothing about it softened.
/// </remarks>
public sealed record SshHostKeyCheck
{
    private SshHostKeyCheck(
        SshHostKeyStatus status,
        SshHostKey presented,
        IReadOnlyList<SshHostKey> known,
        string? failure)
    {
        Status = status;
        Presented = presented;
        Known = known;
        Failure = failure;
    }

    /// <summary>What the store said about <see cref="Presented"/>.</summary>
    public SshHostKeyStatus Status { get; }

    /// <summary>The key the server offered.</summary>
    public SshHostKey Presented { get; }

    /// <summary>Every key recorded for this host and port - more than one is what key rotation looks like.</summary>
    public IReadOnlyList<SshHostKey> Known { get; }

    /// <summary>Why the store could not be read - set only for <see cref="Unchecked"/>.</summary>
    public string? Failure { get; }

    /// <summary><c>true</c> only for <see cref="Trusted"/>; the one value that lets a connection continue.</summary>
    public bool IsTrusted => Status is SshHostKeyStatus.Trusted;

    /// <summary>The host has a recorded key and the server presented it.</summary>
    public static SshHostKeyCheck Trusted(SshHostKey presented) =>
        new(SshHostKeyStatus.Trusted, Required(presented), [], null);

    /// <summary>Nothing is recorded for this host and port yet.</summary>
    public static SshHostKeyCheck New(SshHostKey presented) =>
        new(SshHostKeyStatus.New, Required(presented), [], null);

    /// <summary>A key is recorded for this host and port, and this is not it.</summary>
    public static SshHostKeyCheck Changed(SshHostKey presented, IEnumerable<SshHostKey> known)
    {
        ArgumentNullException.ThrowIfNull(known);

        // The keys are copied once, so a lazy sequence is not enumerated twice and Known cannot
        // change afterwards.
        var bundle = known.ToArray();
        if (bundle.Length is 0)
        {
            throw new ArgumentException(
                "A changed host key must name the keys it differs from.", nameof(known));
        }

        return new SshHostKeyCheck(SshHostKeyStatus.Changed, Required(presented), bundle, null);
    }

    /// <summary>The store could not be read - refused rather than waved through.</summary>
    public static SshHostKeyCheck Unchecked(SshHostKey presented, string failure)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(failure);
        return new SshHostKeyCheck(SshHostKeyStatus.Unchecked, Required(presented), [], failure);
    }

    /// <summary>
    /// The check for a presented key against the known keys of one host.
    /// </summary>
    /// <remarks>
    /// <paramref name="trusted"/> may hold keys for every host and port; only those recorded for the
    /// presented key's host and port count. One of them matching is <see cref="Trusted"/>, recorded
    /// keys none of which match is <see cref="Changed"/>, and none recorded is <see cref="New"/> -
    /// the same key recorded for another port is not trusted here.
    /// </remarks>
    public static SshHostKeyCheck Evaluate(IEnumerable<SshHostKey> trusted, SshHostKey presented)
    {
        ArgumentNullException.ThrowIfNull(trusted);

        var presentedKey = Required(presented);

        // Only keys recorded for exactly this normalised host and port count. The same key trusted
        // on another port is ignored here.
        var recorded = trusted
            .Where(key => key.IsFor(presentedKey.Host, presentedKey.Port))
            .ToArray();

        // Matching any one recorded key is enough, which lets several keys coexist during
        // rotation.
        if (recorded.Any(key => key.SameKeyAs(presentedKey)))
        {
            return Trusted(presentedKey);
        }

        // Changed always carries at least one recorded key, and New carries none.
        return recorded.Length is 0
            ? New(presentedKey)
            : Changed(presentedKey, recorded);
    }

    private static SshHostKey Required(SshHostKey presented)
    {
        ArgumentNullException.ThrowIfNull(presented);
        return presented;
    }
}

/// <summary>
/// Thrown when a server's host key is not trusted, with nothing about the password attached.
/// </summary>
/// <remarks>
/// Carries the <see cref="SshHostKeyCheck"/> because the two outcomes Allalin acts on are different
/// actions: for <see cref="SshHostKeyStatus.New"/> the offered key is something to show and trust on
/// <i>first</i> use; for <see cref="SshHostKeyStatus.Changed"/> the only honest action is to refuse
/// and say so - trust-on-first-use was never available once a key is recorded. Catching the check
/// rather than parsing <see cref="ProviderException.Message"/> is what keeps the two apart.
/// </remarks>
public sealed class SshHostKeyException : ProviderException
{
    /// <param name="check">Why the connection was not made. Its presented key's fingerprint, never its bytes, is in the message.</param>
    public SshHostKeyException(SshHostKeyCheck check, Exception? innerException = null)
        : base(
            reason: ErrorReason.AuthFailure,
            message: DescribeFor(check),
            innerException: innerException,
            scope: FailureScope.Endpoint)
    {
        Check = check;
    }

    /// <summary>What the host key check decided.</summary>
    public SshHostKeyCheck Check { get; }

    /// <summary>
    /// Message-safe text for <paramref name="check"/>. Fingerprints only - a presented key's bytes
    /// are exactly what trusting means recording.
    /// </summary>
    public static string DescribeFor(SshHostKeyCheck check)
    {
        ArgumentNullException.ThrowIfNull(check);

        var presented = check.Presented;

        return check.Status switch
        {
            SshHostKeyStatus.New =>
                $"{presented.HostPattern} presented the {presented.Algorithm} host key " +
                $"{presented.Fingerprint}, which Allalin has not been told to trust. Allalin did not connect.",

            SshHostKeyStatus.Changed =>
                $"The host key of {presented.HostPattern} has changed: it presented the " +
                $"{presented.Algorithm} key {presented.Fingerprint}, which is not the one trusted " +
                "for it. Allalin did not connect.",

            _ => $"Allalin could not check the host key of {presented.HostPattern}, so it did not " +
                $"connect. {check.Failure}",
        };
    }
}

/// <summary>
/// Reads the negotiated host key out of an SSH.NET client and turns its decision into the one thing
/// that lets a connection continue.
/// </summary>
public static class SshHostKeyGuard
{
    // The attachment lives in a table rather than on the client: `BaseClient` has no user-state
    // property, so holding it any other way means inventing a wrapper type and teaching
    // SshNetSessionClient to hand out the inner client. A ConditionalWeakTable holds no reference
    // in either direction - the client goes first and its entry goes with it - and it also keeps
    // the store's own classes out of SshNetSessionClient, which is SSH.NET glue.
    private static readonly ConditionalWeakTable<object, Record> Records = new();

    /// <summary>
    /// Makes <paramref name="client"/>'s <see cref="BaseClient.HostKeyReceived"/> consult
    /// <paramref name="verifier"/>.
    /// </summary>
    /// <remarks>
    /// Declining stops the handshake before any authentication is attempted, which is the whole
    /// point: no password is sent to a server about whose identity Allalin has no grounds to decide.
    /// The verifier is consulted from inside the event and throws if the store cannot be read, so
    /// the throw is caught and recorded as <see cref="SshHostKeyStatus.Unchecked"/> rather than left
    /// to escape the handshake.
    /// </remarks>
    public static void Attach(IBaseClient client, string host, int port, ISshHostKeyVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentNullException.ThrowIfNull(verifier);

        // The record is created before the handler is hooked, so RefusalFor can find it even if
        // the first event fires immediately.
        var record = RecordFor(client);

        // SSH.NET raises this during key exchange. Setting CanTrust to false aborts the connection
        // before authentication.
        client.HostKeyReceived += (_, args) =>
            args.CanTrust = Decide(verifier, host, port, args.HostKeyName, args.HostKey, record);
    }

    /// <summary>
    /// Why <paramref name="client"/>'s last connection was refused, or <c>null</c> when nothing was
    /// refused - and therefore nothing needs to be done about the exception it threw.
    /// </summary>
    public static SshHostKeyCheck? RefusalFor(object client)
    {
        ArgumentNullException.ThrowIfNull(client);
        // A client that was never attached has no record and reports no refusal.
        return Records.TryGetValue(client, out var record) ? record.Refusal : null;
    }

    // The record. A reference field under a ConditionalWeakTable value: the table keeps the value
    // - and so the refusal - alive exactly as long as the client is.
    internal static Record RecordFor(object client) => Records.GetValue(client, _ => new());

    // Kept apart from the event registration because it is the part that has to survive the bad
    // input the event actually supplies: a store that cannot be read, or no key at all.
    internal static bool Decide(
        ISshHostKeyVerifier verifier,
        string host,
        int port,
        string? offeredAlgorithm,
        byte[]? key,
        Record record)
    {
        // The refusal is cleared so a refusal from an earlier connect on the same client cannot be
        // mistaken for this one.
        if (key is null || key.Length is 0)
        {
            // Nothing to check, so nothing is trusted and nothing is refused - a refusal that
            // never saw a key would describe nothing.
            record.Refusal = null;
            return false;
        }

        // A null offered name becomes an empty string. CheckAlgorithm then accepts only a name
        // read from inside the key, and otherwise Create throws.
        var presented = SshHostKey.Create(host, port, offeredAlgorithm ?? string.Empty, key);

        SshHostKeyCheck decision;
        try
        {
            // Any exception from the verifier is converted below, so a failing store refuses the
            // key instead of escaping SSH.NET's handler.
            decision = verifier.Check(presented);
        }
        catch (Exception ex)
        {
            // Only the exception's type and message go into the failure text. No key bytes are
            // included.
            decision = SshHostKeyCheck.Unchecked(
                presented,
                $"The list of trusted hosts could not be read ({ex.GetType().Name}: {ex.Message}).");
        }

        // The refusal is written before CanTrust is returned, so it is in place by the time
        // ConnectAsync observes the failed handshake.
        record.Refusal = decision.IsTrusted ? null : decision;
        return decision.IsTrusted;
    }

    /// <summary>
    /// There is one record per client, and it is overwritten on every host-key event, so it
    /// reflects only the latest connect.
    /// </summary>
    internal sealed class Record
    {
        // Written on SSH.NET's thread, read on the connecting thread - hence the volatile access.
        private SshHostKeyCheck? _refusal;

        public SshHostKeyCheck? Refusal
        {
            get => Volatile.Read(ref _refusal);
            set => Volatile.Write(ref _refusal, value);
        }
    }
}
