namespace Allalin.Security;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The devices this machine will trust after pairing.
/// </summary>
/// <remarks>
/// <para>
/// Each device is stored as <c>{id}.Identity</c> (the serialisation <see cref="DevicePublicIdentity.Export()"/>
/// emits, which <see cref="DevicePublicIdentity.TryImport"/> reads back), <c>{id}.Name</c> and
/// <c>{id}.PairedAt</c>, all within one credential vault entry under the stable id <see cref="EntryId"/>, marked
/// <c>TrustedDevicesFormat = 1</c>.
/// </para>
/// <para>
/// The whole set is kept as that one entry, so every change writes the complete set rather than one device
/// at a time.
/// </para>
/// </remarks>
public sealed class TrustedDeviceStore : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The stable id under which every device is stored. Must not change: changing it would strand every
    /// pairing already made.
    /// </summary>
    public static readonly Guid EntryId = new("01a0c0de-5e55-7000-8000-00000000a003");

    /// <summary>
    /// The most devices this store will hold.
    /// </summary>
    public const int MaximumDevices = 64;

    /// <summary>
    /// Marks the shape of the stored set of devices.
    /// </summary>
    internal const string FormatVersionName = "TrustedDevicesFormat";

    /// <summary><see cref="FormatVersionName">The format version</see>, in the only revision that exists.</summary>
    private const string CurrentFormatVersion = "1";

    /// <summary>
    /// What one device's public identity is stored under, after its id.
    /// </summary>
    private const string IdentitySuffix = ".Identity";

    /// <summary>What the pairing records it as, after its id.</summary>
    private const string NameSuffix = ".Name";

    /// <summary>
    /// When the pairing happened, after its id: Unix milliseconds, invariant digits.
    /// </summary>
    /// <remarks>
    /// Milliseconds are what <see cref="TrustedDevice.PairedAt"/> is truncated to, so this reads back as exactly
    /// the value that was written.
    /// </remarks>
    private const string PairedAtSuffix = ".PairedAt";

    /// <summary>The vault this store keeps its devices in. Borrowed; never disposed by this class.</summary>
    private readonly ICredentialStore _vault;

    /// <summary>What to believe the time is, so tests can fix it.</summary>
    private readonly TimeProvider _clock;

    /// <summary>The loaded set, or <see langword="null"/> until it is first needed. Guarded by <see cref="_sync"/>.</summary>
    private Dictionary<Guid, TrustedDevice>? _devices;
    /// <summary>
    /// Set once by Dispose and never cleared. EnterAsync checks it before waiting, so a disposed
    /// store refuses new work with ObjectDisposedException.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// One permit, so only one operation at a time reads _devices or replaces it. ChangeAsync's
    /// load, copy, save and assign all happen while this is held.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);

    /// <summary>
    /// Creates a store backed by the caller's open credential vault.
    /// </summary>
    /// <remarks>
    /// The vault is borrowed, never owned: this class reads and replaces one entry in it and leaves disposing
    /// it to whoever opened it.
    /// </remarks>
    /// <param name="clock">What to believe the time is. The system clock when omitted.</param>
    /// <exception cref="ArgumentNullException"><paramref name="vault"/> is <see langword="null"/>.</exception>
    public TrustedDeviceStore(ICredentialStore vault, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(vault);

        _vault = vault;
        // Every PairedAt comes from this clock, truncated to the millisecond by TruncatedNow.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Raised after the set changes and the change has been written to the vault.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Raised, before <see cref="Changed"/>, with the id of every device <see cref="RemoveAsync"/> forgot.
    /// </summary>
    public event EventHandler<Guid>? Removed;

    /// <summary>
    /// Every device this store trusts, oldest pairing first, ties ordered by id so the list cannot reorder
    /// between two calls.
    /// </summary>
    public Task<IReadOnlyList<TrustedDevice>> ListAsync(CancellationToken cancellationToken = default) =>
        UseAsync<IReadOnlyList<TrustedDevice>>(devices =>
        {
            // A fresh list, so the caller never holds the cached dictionary or a live view of it.
            var ordered = new List<TrustedDevice>();
            // PairedAt alone can tie, because two pairings can land in the same millisecond. The
            // id breaks the tie, so the order is total and repeatable.
            ordered.AddRange(devices.Values.OrderBy(d => d.PairedAt).ThenBy(d => d.DeviceId));

            return ordered.AsReadOnly();
        }, cancellationToken);

    /// <summary>
    /// The pairing <paramref name="deviceId"/> names, or <see langword="null"/> if that device is a stranger.
    /// </summary>
    public Task<TrustedDevice?> FindAsync(Guid deviceId, CancellationToken cancellationToken = default) =>
        UseAsync(devices => devices.GetValueOrDefault(deviceId), cancellationToken);

    /// <summary>
    /// Remembers <paramref name="identity"/> as a device this one will trust, and writes the set through to
    /// the vault.
    /// </summary>
    /// <remarks>
    /// Pairing an id that is already here replaces its pairing - its name and the date - rather than
    /// adding a second one.
    /// </remarks>
    /// <param name="name">
    /// What the pairing is called. Cleaned as it is stored, so what <see cref="ListAsync"/> answers later is
    /// what is shown.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="identity"/> is <see langword="null"/>.</exception>
    /// <exception cref="TrustedDeviceStoreException">
    /// This device is not already trusted and <see cref="MaximumDevices"/> are - checked while the set is held,
    /// so two callers racing for the last slot cannot both take it.
    /// </exception>
    public async Task<TrustedDevice> TrustAsync(
        DevicePublicIdentity identity, string name, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // Built before the lock is taken, so PairedAt is when the call started, not when it got
        // its turn. The name is cleaned once here and stored as cleaned.
        var device = new TrustedDevice(identity, TrustedDevice.CleanName(name), TruncatedNow());
        await ChangeAsync(devices =>
        {
            // Re-pairing an id already present is allowed even with 64 devices held, because it
            // replaces an entry rather than adding one.
            if (!devices.ContainsKey(identity.DeviceId) && devices.Count >= MaximumDevices)
            {
                // Throwing from inside the change discards ChangeAsync's copy. Nothing is saved,
                // and the cached set stays exactly as it was.
                throw new TrustedDeviceStoreException(TrustedDeviceStoreException.FullMessage);
            }

            // Indexer assignment, so an existing pairing for this id is overwritten rather than
            // duplicated.
            devices[identity.DeviceId] = device;

            return true;
        }, cancellationToken).ConfigureAwait(false);
        // Raised after ChangeAsync has released the lock, so a handler may call back into this
        // store without deadlocking.
        Changed?.Invoke(this, EventArgs.Empty);

        return device;
    }

    /// <summary>
    /// The stored pairing for <paramref name="presented"/>'s device id when it has the same keys; when the
    /// presented identity is a rotation of the stored one, the stored identity is replaced with it. This never
    /// trusts an unknown id.
    /// </summary>
    public async Task<TrustedDevice?> RecognizeAsync(DevicePublicIdentity presented, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(presented);

        TrustedDevice? recognized = null;
        var changed = await ChangeAsync(devices =>
        {
            // An unknown id is never added here. It yields null, and nothing is written.
            if (!devices.TryGetValue(presented.DeviceId, out var pinned))
            {
                return false;
            }

            // Same keys: the stored pairing is returned as it is, with no write and no Changed
            // event.
            if (pinned.Identity.HasSameKeysAs(presented))
            {
                recognized = pinned;
                return false;
            }

            // Neither the same keys nor a rotation: the stored identity stays pinned, the result
            // is null, and nothing is written.
            if (!presented.IsRotationOf(pinned.Identity))
            {
                return false;
            }

            // This is the only path that writes. The stored entry is replaced, and the replacement
            // is what is returned.
            recognized = devices[presented.DeviceId] = pinned.WithIdentity(presented);
            return true;
        }, cancellationToken).ConfigureAwait(false);
        // Changed is raised only when a rotation was actually saved, not on a plain recognition.
        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return recognized;
    }

    /// <summary>
    /// Forgets <paramref name="deviceId"/>, and writes the set through to the vault.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> if it was here to forget; asking after what was never trusted changes nothing.
    /// </returns>
    public async Task<bool> RemoveAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        // Dictionary.Remove returns false for an absent id. ChangeAsync then skips the save, and
        // no event is raised.
        var removed = await ChangeAsync(devices => devices.Remove(deviceId), cancellationToken)
            .ConfigureAwait(false);
        if (removed)
        {
            // Removed comes before Changed, so a listener to both sees the specific id before the
            // general notice.
            Removed?.Invoke(this, deviceId);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return removed;
    }

    /// <summary>
    /// Drops the in-memory cache so the next read loads the set from the vault again. The stored set is
    /// untouched.
    /// </summary>
    public async Task ForgetAsync()
    {
        try
        {
            // Takes no token and waits for any running operation to finish, so the cache is never
            // dropped halfway through a change.
            await _sync.WaitAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return; // already disposed: nothing to release, and nothing more to drop
        }

        try
        {
            // The next UseAsync or ChangeAsync reloads the set from the vault through
            // LoadWhileHeldAsync.
            _devices = null;
        }
        finally
        {
            _sync.Release();
        }
    }

    /// <summary>
    /// Forgets the in-memory set and releases its operation lock. Safe to call more than once.
    /// </summary>
    /// <remarks>
    /// The vault is <b>not</b> disposed - it is borrowed. Disposing does not touch what is stored.
    /// </remarks>
    public void Dispose()
    {
        // A second call returns here, so _sync is disposed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _devices = null;
        // After this, EnterAsync throws ObjectDisposedException, and ForgetAsync returns quietly.
        _sync.Dispose();
    }

    /// <summary>
    /// Forgets the in-memory set and releases its operation lock. Safe to call more than once.
    /// </summary>
    /// <remarks>
    /// The vault is <b>not</b> disposed - it is borrowed. Disposing does not touch what is stored.
    /// </remarks>
    public ValueTask DisposeAsync()
    {
        Dispose();

        return ValueTask.CompletedTask;
    }

    /// <summary>States only that this store holds device identities.</summary>
    public override string ToString() => "Device identity (redacted)";

    /// <summary>
    /// The vault values for this exact set, which <see cref="FromVaultValues"/> reads back.
    /// </summary>
    /// <remarks>
    /// Milliseconds, not ticks, for the date: <see cref="TrustedDevice.PairedAt"/> is held truncated to its
    /// millisecond. Invariant, and no timezone, so it round trips exactly.
    /// </remarks>
    internal static Dictionary<string, string> ToVaultValues(IEnumerable<TrustedDevice> devices)
    {
        // Ordinal keys, and the format marker is present even for an empty set. Zero devices is
        // therefore one value, which FromVaultValues accepts.
        var values = new Dictionary<string, string>(StringComparer.Ordinal) { [FormatVersionName] = CurrentFormatVersion };
        foreach (var device in devices)
        {
            // The "N" format is 32 hex digits with no hyphens or braces. FromVaultValues parses it
            // back with the same format.
            var prefix = device.DeviceId.ToString("N", CultureInfo.InvariantCulture);
            values[prefix + IdentitySuffix] = device.Identity.Export();
            values[prefix + NameSuffix] = device.Name;
            // Example: a pairing at 1970-01-01T00:00:01.500Z is stored as "1500".
            values[prefix + PairedAtSuffix] =
                device.PairedAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        }

        return values;
    }

    /// <summary>
    /// The set <see cref="ToVaultValues"/> wrote.
    /// </summary>
    /// <remarks>
    /// <b>Exact.</b> A wrong format version, an unknown key, an identity that does not import or does not match
    /// its id, a missing name or date, a date outside the representable range, or any value left over is
    /// damage, and the whole set is refused rather than read loosely.
    /// </remarks>
    /// <exception cref="TrustedDeviceStoreException">The stored set is present and unreadable.</exception>
    internal static Dictionary<Guid, TrustedDevice> FromVaultValues(IReadOnlyDictionary<string, string> values)
    {
        // A missing marker or any version other than "1" refuses the whole set before any device
        // is read.
        if (!values.TryGetValue(FormatVersionName, out var version) || version != CurrentFormatVersion)
        {
            throw new TrustedDeviceStoreException(TrustedDeviceStoreException.DamagedMessage);
        }

        // Keyed by the parsed Guid, so two spellings of the same id cannot both survive as
        // separate devices.
        var devices = new Dictionary<Guid, TrustedDevice>();
        foreach (var (key, value) in values)
        {
            if (key == FormatVersionName)
            {
                continue;
            }

            // Each device is handled once, through its Identity key. Name and PairedAt keys are
            // only checked for a known suffix here.
            if (!key.EndsWith(IdentitySuffix, StringComparison.Ordinal))
            {
                if (!key.EndsWith(NameSuffix, StringComparison.Ordinal)
                    && !key.EndsWith(PairedAtSuffix, StringComparison.Ordinal))
                {
                    throw new TrustedDeviceStoreException(TrustedDeviceStoreException.DamagedMessage);
                }

                // Names and dates are read together with their identity, and counted below.
                continue;
            }

            // Strips the suffix. Example: "<32 hex>.Identity" becomes "<32 hex>", which is the
            // prefix its Name and PairedAt keys share.
            var prefix = key[..^IdentitySuffix.Length];

            // A value past DateTimeOffset's range is not one this store could have written, and would make
            // FromUnixTimeMilliseconds throw its own exception instead of reporting damage.
            if (!Guid.TryParseExact(prefix, "N", out var deviceId)
                || !DevicePublicIdentity.TryImport(value, out var identity)
                || identity.DeviceId != deviceId
                || !values.TryGetValue(prefix + NameSuffix, out var storedName)
                || !values.TryGetValue(prefix + PairedAtSuffix, out var pairedAt)
                || !long.TryParse(pairedAt, NumberStyles.None, CultureInfo.InvariantCulture, out var unixMs)
                || unixMs > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
            {
                // NumberStyles.None allows digits only, with no sign or whitespace, so unixMs is
                // never negative. Together with the upper check, FromUnixTimeMilliseconds cannot
                // throw.
                throw new TrustedDeviceStoreException(TrustedDeviceStoreException.DamagedMessage);
            }

            // The name is cleaned again on read, so a stored value that was never cleaned is shown
            // the same way a fresh pairing would be.
            devices[deviceId] = new TrustedDevice(
                identity, TrustedDevice.CleanName(storedName), DateTimeOffset.FromUnixTimeMilliseconds(unixMs));
        }

        // One pairing is exactly three entries, so a name or date without its identity is refused here.
        if (values.Count != 1 + (devices.Count * 3))
        {
            // Example: two devices must be exactly 1 + 2 × 3 = 7 values. An orphan Name or
            // PairedAt makes 8 and is refused.
            throw new TrustedDeviceStoreException(TrustedDeviceStoreException.DamagedMessage);
        }

        return devices;
    }

    /// <summary>The current time, truncated to the millisecond so a pairing survives its own storage intact.</summary>
    private DateTimeOffset TruncatedNow() =>
        DateTimeOffset.FromUnixTimeMilliseconds(_clock.GetUtcNow().ToUnixTimeMilliseconds());

    /// <summary>
    /// Gives <paramref name="use"/> the loaded set, with every concurrent access serialised.
    /// </summary>
    /// <exception cref="ObjectDisposedException">This store has been disposed.</exception>
    private async Task<T> UseAsync<T>(
        Func<Dictionary<Guid, TrustedDevice>, T> use, CancellationToken cancellationToken)
    {
        // Entering throws before waiting if disposed, and the wait honours the token. The release
        // below runs only once the lock is held.
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The set is loaded lazily, under the lock, on its first use.
            return use(await LoadWhileHeldAsync(cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            _sync.Release();
        }
    }

    /// <summary>
    /// Gives <paramref name="change"/> a copy of the set, and only writes that copy to the vault if
    /// <c>change</c> reports something to write. If the vault rejects the write, the committed set is exactly
    /// what it was. Callers raise <see cref="Changed"/> only after a returned <see langword="true"/> - never
    /// while the lock is held.
    /// </summary>
    private async Task<bool> ChangeAsync(
        Func<Dictionary<Guid, TrustedDevice>, bool> change, CancellationToken cancellationToken)
    {
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An unreadable stored set throws here, before any change is attempted, so a damaged
            // entry is never overwritten.
            var committed = await LoadWhileHeldAsync(cancellationToken).ConfigureAwait(false);
            // The change works on a copy. A thrown change, a false result or a failed save all
            // leave _devices untouched.
            var next = new Dictionary<Guid, TrustedDevice>(committed);
            if (!change(next))
            {
                return false;
            }

            // Always writes the whole set, since every device lives in this one entry.
            await _vault.SaveAsync(EntryId, ToVaultValues(next.Values), cancellationToken).ConfigureAwait(false);
            // The cache is replaced only after the vault accepted the write, so memory never runs
            // ahead of storage.
            _devices = next;

            return true;
        }
        finally
        {
            _sync.Release();
        }
    }

    /// <exception cref="ObjectDisposedException">This store has been disposed.</exception>
    private async Task EnterAsync(CancellationToken cancellationToken)
    {
        // Checked before waiting, so a disposed store fails fast instead of waiting on a disposed
        // semaphore.
        ObjectDisposedException.ThrowIf(_disposed, this);

        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<Dictionary<Guid, TrustedDevice>> LoadWhileHeldAsync(CancellationToken cancellationToken)
    {
        // Once loaded, the cache is authoritative until ForgetAsync or Dispose clears it. The
        // vault is not re-read.
        if (_devices is { } loaded)
        {
            return loaded;
        }

        var values = await _vault.GetAsync(EntryId, cancellationToken).ConfigureAwait(false);

        // No entry at all means no pairings yet and yields an empty set. Only an entry that is
        // present and unreadable throws.
        return _devices = values is null ? new Dictionary<Guid, TrustedDevice>() : FromVaultValues(values);
    }
}
