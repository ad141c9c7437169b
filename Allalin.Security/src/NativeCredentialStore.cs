using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Allalin.Security;

/// <summary>
/// Connection passwords kept in the computer's own keyring or Keychain, which is what a
/// connection manager is <em>for</em>: on Windows they land in Windows Credential Manager, on
/// macOS in the user's Keychain, and nothing needs a master password to be set first.
/// </summary>
/// <remarks>
/// <para>
/// The obvious mapping is one vault entry per value, but each backend caps the size of a
/// single secret, so an SSH key can simply be too large to store whole. So a connection's
/// values are serialized together and, past the cap, <em>chunked</em> into numbered entries,
/// with the main entry rewritten last to say how many there are and which <em>generation</em>
/// they belong to. A new generation is always its own set of entries, written before the
/// pointer is switched, so a crash mid-save leaves the previous credentials fully readable
/// rather than a half-written mixture that deserializes into nonsense. A connection small
/// enough to fit is still stored exactly as one entry.
/// </para>
/// <para>
/// A read that finds something that is neither one of those formats is reported as unreadable;
/// <see cref="GetAsync"/> returns <see langword="null"/> only for a connection with nothing
/// stored at all, since silence there would look exactly like "no credentials" while the data
/// is really broken.
/// </para>
/// </remarks>
public sealed partial class NativeCredentialStore : ICredentialStore, IDisposable
{
    /// <summary>
    /// The main entry holds this ASCII prefix followed by generation, part count and total byte
    /// length, for example "allalin-chunked:v1:3fa9c01b:3:9000"; a stored whole payload is JSON,
    /// which starts with a brace, so it cannot begin with this marker.
    /// </summary>
    internal const string ChunkMarker = "allalin-chunked:v1:";

    /// <summary>
    /// Each part is written to the backend verbatim and the backend's own cap is the binding
    /// limit, so the part size is the backend's <see cref="INativeSecretBackend.MaximumSecretBytes"/>,
    /// not a figure baked in here, and 64 of them is headroom rather than a working bound.
    /// </summary>
    internal const int MaximumParts = 64;

    private readonly INativeSecretBackend _backend;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private bool _disposed;

    internal NativeCredentialStore(INativeSecretBackend backend)
    {
        ArgumentNullException.ThrowIfNull(backend);

        // A backend too small to hold even the chunked format's main entry is rejected outright
        // rather than being discovered from a failed save.
        if (backend.MaximumSecretBytes < MaximumParts)
        {
            throw new ArgumentException(
                $"A native secret store must hold at least {MaximumParts} bytes per secret.", nameof(backend));
        }
        _backend = backend;
    }

    public string StoreName => _backend.StoreName;

    /// <summary>The Windows Credential Manager store.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static NativeCredentialStore ForWindowsCredentialManager()
        => new(new WindowsCredentialManager());

    /// <summary>The user's own login Keychain on macOS.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    public static NativeCredentialStore ForMacOsKeychain()
        => new(new MacKeychain());

    public Task SaveAsync(
        Guid connectionId,
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken = default)
    {
        RequireUsable(connectionId);
        var copy = CredentialValues.Copy(values, nameof(values));
        return RunAsync(() => { SaveCore(connectionId, copy); return true; }, cancellationToken);
    }

    public Task<IReadOnlyDictionary<string, string>?> GetAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        RequireUsable(connectionId);
        return RunAsync(() => GetCore(connectionId), cancellationToken);
    }

    public Task<bool> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        RequireUsable(connectionId);
        return RunAsync(() => DeleteCore(connectionId), cancellationToken);
    }

    /// <summary>
    /// Repeated calls are ignored; the backend is disposed only if it implements IDisposable.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _mutex.Dispose();
        (_backend as IDisposable)?.Dispose();
    }

    public override string ToString() => $"Credential store: {StoreName}.";

    /// <summary>The backend account for a connection id's whole-value entry (also the chunked main entry).</summary>
    internal static string AccountFor(Guid connectionId) => connectionId.ToString("n");

    /// <summary>The backend account for one part of a chunked connection's value.</summary>
    internal static string PartAccountFor(Guid connectionId, string generation, int part)
        => FormattableString.Invariant($"{AccountFor(connectionId)}.{generation}.{part}");

    /// <summary>The message for an entry Allalin did not write and cannot read back as credentials.</summary>
    internal static string UnreadableEntry(Guid connectionId)
        => $"The vault entry for connection {connectionId:n} is not something Allalin wrote, so its credentials cannot be read back.";

    private static string LabelFor(Guid connectionId) => $"Allalin connection {connectionId:n}";

    private void SaveCore(Guid connectionId, Dictionary<string, string> values)
    {
        var account = AccountFor(connectionId);
        var label = LabelFor(connectionId);
        var payload = JsonSerializer.SerializeToUtf8Bytes(values, CredentialPayloadJson.Default.DictionaryStringString);
        try
        {
            // What is there now, before anything is changed; it is unlinked only after the new
            // generation is fully written, so a crash in between loses nothing.
            var previous = ReadPointer(account);

            // The cap is the backend's to state, and the chunked format writes each part at
            // exactly that size.
            var partSize = _backend.MaximumSecretBytes;
            string? generation = null;
            if (payload.Length <= partSize)
            {
                _backend.Write(account, label, payload);
            }
            else
            {
                // Ceiling division: a 9000-byte payload with a 4096-byte cap needs (9000 + 4095) /
                // 4096 = 3 parts, the last holding 808 bytes.
                var needed = (payload.Length + partSize - 1) / partSize;
                if (needed > MaximumParts)
                {
                    throw new ArgumentException(
                        $"These credentials are too large for {StoreName} to keep, even split into {MaximumParts} parts.",
                        nameof(values));
                }

                // A fresh random generation gives the new parts account names distinct from the
                // previous set's, so writing them never overwrites parts the current pointer still
                // references.
                generation = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
                for (var part = 0; part < needed; part++)
                {
                    var offset = part * partSize;
                    var length = Math.Min(partSize, payload.Length - offset);
                    _backend.Write(
                        PartAccountFor(connectionId, generation, part),
                        $"{label} (part {part + 1} of {needed})",
                        payload.AsSpan(offset, length));
                }

                // The pointer is written after every part, so until this write succeeds, readers
                // still follow the previous pointer or whole entry.
                var pointer = new Pointer(generation, needed, payload.Length);
                _backend.Write(account, label, Encoding.UTF8.GetBytes(pointer.Format()));
            }

            // Only now, with the whole new generation stored, is the old one released; a previous
            // generation that was still referenced would be corrupted by having its parts removed.
            if (previous != null && previous.Generation != generation)
            {
                DeleteParts(connectionId, previous);
            }
        }
        finally
        {
            // The scratch copy holds every credential, so it is wiped whatever happened - an
            // over-cap payload that threw midway must not leave the secret in ordinary memory.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private IReadOnlyDictionary<string, string>? GetCore(Guid connectionId)
    {
        var account = AccountFor(connectionId);
        var stored = _backend.Read(account);
        if (stored == null) return null;

        try
        {
            // A main entry that does not parse as a pointer is treated as a whole JSON payload, so
            // a malformed pointer ends up reported as unreadable by Deserialize.
            var pointer = Pointer.TryParse(stored);
            if (pointer == null)
            {
                return Deserialize(stored, connectionId);
            }

            var payload = new byte[pointer.Length];
            try
            {
                var written = 0;
                for (var part = 0; part < pointer.Parts; part++)
                {
                    var piece = _backend.Read(PartAccountFor(connectionId, pointer.Generation, part));
                    try
                    {
                        // A missing part, or one that would overflow the length recorded in the
                        // pointer, means the set does not match its pointer; this is reported as
                        // unreadable instead of returning partial data.
                        if (piece == null || written + piece.Length > payload.Length)
                        {
                            throw new NativeSecretStoreException(UnreadableEntry(connectionId));
                        }
                        piece.CopyTo(payload, written);
                        written += piece.Length;
                    }
                    finally
                    {
                        if (piece != null) CryptographicOperations.ZeroMemory(piece);
                    }
                }

                // Parts that add up to less than the recorded length are rejected the same way.
                if (written != payload.Length)
                {
                    throw new NativeSecretStoreException(UnreadableEntry(connectionId));
                }
                return Deserialize(payload, connectionId);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(stored);
        }
    }

    private bool DeleteCore(Guid connectionId)
    {
        var account = AccountFor(connectionId);
        // The pointer is read before the main entry is deleted, since afterwards nothing names the
        // parts to remove.
        var pointer = ReadPointer(account);
        var existed = _backend.Delete(account);
        if (pointer != null)
        {
            DeleteParts(connectionId, pointer);
        }
        return existed;
    }

    private Pointer? ReadPointer(string account)
    {
        var current = _backend.Read(account);
        if (current == null) return null;
        try
        {
            return Pointer.TryParse(current);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(current);
        }
    }

    private void DeleteParts(Guid connectionId, Pointer pointer)
    {
        for (var part = 0; part < pointer.Parts; part++)
        {
            try
            {
                _backend.Delete(PartAccountFor(connectionId, pointer.Generation, part));
            }
            catch (Exception exception) when (exception is NativeSecretStoreException or CredentialVaultUnavailableException)
            {
                // A part that cannot be removed is an orphan, not corrupt credentials, and must
                // not turn a deletion that already succeeded into a reported failure.
            }
        }
    }

    private static IReadOnlyDictionary<string, string> Deserialize(byte[] payload, Guid connectionId)
    {
        Dictionary<string, string>? values;
        try
        {
            values = JsonSerializer.Deserialize(payload, CredentialPayloadJson.Default.DictionaryStringString);
        }
        catch (JsonException)
        {
            throw new NativeSecretStoreException(UnreadableEntry(connectionId));
        }

        // An empty object is rejected, because SaveCore never writes a connection with no values
        // and GetAsync keeps null for "nothing stored".
        if (values == null || values.Count == 0)
        {
            throw new NativeSecretStoreException(UnreadableEntry(connectionId));
        }
        // The copy uses ordinal key comparison regardless of the comparer the deserializer
        // produced.
        return new Dictionary<string, string>(values, StringComparer.Ordinal);
    }

    /// <summary>
    /// The semaphore serializes every operation on this store, so a save's read-then-switch
    /// sequence cannot interleave with another save or delete.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<T> work, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The backend calls are synchronous, so they run on the thread pool instead of
            // blocking the caller.
            return await Task.Run(work, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _mutex.Release();
        }
    }

    private void RequireUsable(Guid connectionId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (connectionId == Guid.Empty) throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
    }

    private sealed record Pointer(string Generation, int Parts, int Length)
    {
        public string Format() => FormattableString.Invariant($"{ChunkMarker}{Generation}:{Parts}:{Length}");

        public static Pointer? TryParse(byte[] main)
        {
            var marker = Encoding.ASCII.GetBytes(ChunkMarker);
            if (!main.AsSpan().StartsWith(marker)) return null;

            // Exactly three fields are required; the generation must be lowercase hex, matching
            // what SaveCore produces, and the counts may not carry signs or whitespace.
            var fields = Encoding.ASCII.GetString(main, marker.Length, main.Length - marker.Length).Split(':');
            if (fields.Length != 3 || fields[0].Length == 0
                || !fields[0].All(char.IsAsciiHexDigitLower)
                || !int.TryParse(fields[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var parts)
                || !int.TryParse(fields[2], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var length)
                || parts < 1 || parts > MaximumParts || length < 1)
            {
                return null;
            }
            return new Pointer(fields[0], parts, length);
        }
    }

    [JsonSerializable(typeof(Dictionary<string, string>))]
    private sealed partial class CredentialPayloadJson : JsonSerializerContext;
}
