using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// One cached entry - a file or folder in some connection, with the metadata Allalin last saw for it.
/// "Cached" here means metadata, never a downloaded local copy of the content - Allalin does not store
/// user content at this level.
/// </summary>
public sealed partial class CachedStorageItem
{
	/// <summary>For EF Core's own use when materialising rows. Call sites go through <see cref="Create"/>.</summary>
	private CachedStorageItem()
	{
		// EF Core overwrites these when it materialises a row; the empty strings only keep the
		// non-nullable properties non-null until then.
		Path = string.Empty;
		Name = string.Empty;
	}

	/// <summary>
	/// Which configured connection this entry belongs to - every connection's entries share one table, hence
	/// this column alongside <see cref="Path"/>.
	/// </summary>
	public Guid ConnectionId { get; private set; }

	/// <summary>The provider's own path for the entry, unchanged by how Allalin compares or normalises paths.</summary>
	public string Path { get; private set; }

	/// <summary>The entry's name as its provider reported it.</summary>
	public string Name { get; private set; }

	/// <summary>
	/// The size in bytes the provider reported - always <c>null</c> for a folder. Describes how the entry looked
	/// at <see cref="LastRefreshedAt"/>, not necessarily the entry's size right now.
	/// </summary>
	public long? Size { get; private set; }

	/// <summary>
	/// The provider's modification timestamp, normalised to UTC at write time. See
	/// <c>docs/data-model.md</c> for the instant-only comparison rule this is stored for.
	/// </summary>
	public DateTimeOffset? ModifiedAt { get; private set; }

	/// <summary><c>true</c> if the entry is a folder rather than a file.</summary>
	public bool IsFolder { get; private set; }

	/// <summary>The moment the provider last reported these values, normalised to UTC.</summary>
	public DateTimeOffset LastRefreshedAt { get; private set; }

	/// <summary>
	/// The <see cref="Size"/> the provider last reported at the most recent successful sync of this item, for a
	/// file - or the <see cref="Baseline"/> future change detection compares the current provider reading against
	/// to know it has changed since. Stays <c>null</c> until the first successful sync for the row, and for every
	/// folder, since a folder's "content" is its children rather than a single comparable size.
	/// </summary>
	public long? SyncedSize { get; private set; }

	/// <summary>
	/// The <see cref="ModifiedAt"/> the provider last reported at the most recent successful sync of this item,
	/// normalised to UTC. See <see cref="SyncedSize"/>. Compared as an instant only, never by wall-clock text,
	/// per <c>docs/data-model.md</c>.
	/// </summary>
	public DateTimeOffset? SyncedModifiedAt { get; private set; }

	/// <summary>
	/// The content hash recorded alongside <see cref="SyncedHashAlgorithm"/> at the most recent successful sync,
	/// or <c>null</c> if that sync had no provider content hash to store. Together with <see cref="SyncedSize"/>
	/// and <see cref="SyncedModifiedAt"/> this is the <see cref="Baseline"/> future change detection uses to
	/// know the remote value has moved on.
	/// </summary>
	public string? SyncedContentHash { get; private set; }

	/// <summary>
	/// Which algorithm (for example <c>sha256</c>) <see cref="SyncedContentHash"/> was computed with, paired with
	/// it so hashes from different algorithms never land in one comparison. Always <c>null</c> together with
	/// <see cref="SyncedContentHash"/>.
	/// </summary>
	public string? SyncedHashAlgorithm { get; private set; }

	/// <summary>The moment of the most recent successful sync of this item, normalised to UTC.</summary>
	public DateTimeOffset? LastSyncedAt { get; private set; }

	/// <summary>
	/// The provider's own canonical version tag for the remote object this baseline was recorded against - a
	/// Graph <c>eTag</c> (wrapping it, so any substring is enough - see <see cref="StorageItem"/>), an S3
	/// <c>ETag</c>, or a Dropbox <c>rev</c> alongside the entry's <c>content_hash</c> - or <c>null</c> when the
	/// sync that recorded this baseline had none to store. The strongest single freshness signal Allalin has: a
	/// change to the object after this point moves the tag even when the entry's size and modification time
	/// both happen to read back identically.
	/// </summary>
	public string? SyncedRemoteTag { get; private set; }

	/// <summary>
	/// The moment the app last proved live that the provider's clock for this container agrees with
	/// this device's - the one instant <see cref="SyncedModifiedAt"/>, recorded by this same device,
	/// can be trusted as the remote side of a comparison against <see cref="Baseline"/>.
	/// <c>null</c> until something read that clock alongside a record of it and agreed (see
	/// <c>ListingsCacheService.ProbeContainerClockOffsetAsync</c> / <c>SyncEngine.ConfirmModifiedAtIfClocksAgreeAsync</c>);
	/// left stale past <see cref="ContainerClockOffsets.VerificationTtl"/> this stops being believed at
	/// all until something refreshes it. Metadata-shaped only, per <c>docs/data-model.md</c> - a comparison
	/// time, not clock skew itself, which is <see cref="ContainerClockOffsets.Offset"/>'s job, not this
	/// row's.
	/// </summary>
	public DateTimeOffset? SyncedRemoteTimeVerifiedAt { get; private set; }

	/// <summary>Whether a sync has recorded a baseline for this row; see <see cref="LastSyncedAt"/>.</summary>
	public bool HasSyncBaseline => LastSyncedAt is not null;

	/// <summary>
	/// The provider bookkeeping <see cref="SyncedSize"/>/<see cref="SyncedModifiedAt"/>/
	/// <see cref="SyncedContentHash"/>/<see cref="SyncedRemoteTag"/> assembled into one value, or
	/// <c>null</c> when none is recorded - see <see cref="SyncBaseline"/>.
	/// </summary>
	public SyncBaseline? Baseline => LastSyncedAt is { } at
		? new SyncBaseline(SyncedSize, SyncedModifiedAt, SyncedContentHash, SyncedHashAlgorithm, at, SyncedRemoteTag)
		: null;

	/// <summary>
	/// Compares the entry's own current <see cref="Size"/> and <see cref="ModifiedAt"/> against
	/// <see cref="Baseline"/>; <see cref="SyncBaselineComparison.NoBaseline"/> when nothing is recorded -
	/// the normal, expected state right after a reset, before the first sync of the row has recorded any
	/// of these fields.
	/// </summary>
	public SyncBaselineComparison RemoteChangeSinceSync => CompareToBaseline(Size, ModifiedAt);

	/// <summary>
	/// Builds a new entry - normalising folder size and modification time to UTC and stamping
	/// <see cref="LastRefreshedAt"/>.
	/// </summary>
	public static CachedStorageItem Create(
		Guid connectionId,
		string path,
		string name,
		bool isFolder,
		long? size = null,
		DateTimeOffset? modifiedAt = null,
		TimeProvider? timeProvider = null)
	{
		// An empty connection id would file the row under no configured connection, since every
		// connection's entries share one table keyed by this id.
		if (connectionId == Guid.Empty)
		{
			throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
		}

		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		ArgumentException.ThrowIfNullOrWhiteSpace(name);

		// Folder size is forced to null here and in Refresh, so a folder never carries a size
		// whatever the provider reported.
		var row = new CachedStorageItem
		{
			ConnectionId = connectionId,
			Path = path,
			Name = name,
			IsFolder = isFolder,
			Size = isFolder ? null : size,
			ModifiedAt = ToUtc(modifiedAt),
			LastRefreshedAt = (timeProvider ?? TimeProvider.System).GetUtcNow()
		};

		// A new row has no baseline: LastSyncedAt is null, so Baseline is null and comparisons
		// answer NoBaseline until RecordSynced or an adopt call runs.
		return row;
	}

	/// <summary>Builds a new entry from a provider <see cref="StorageItem"/>.</summary>
	public static CachedStorageItem FromStorageItem(
		Guid connectionId,
		StorageItem item,
		TimeProvider? timeProvider = null)
	{
		ArgumentNullException.ThrowIfNull(item);

		// Only the Folder kind maps to a folder; every other kind is stored as a file.
		return Create(
			connectionId,
			item.Path,
			item.Name,
			item.Kind == StorageItemKind.Folder,
			item.SizeInBytes,
			item.LastModifiedAt,
			timeProvider);
	}

	/// <summary>
	/// Re-reads this entry as the provider-neutral <see cref="StorageItem"/> shape the rest of the app uses.
	/// Because folder size is normalised to <c>null</c> at write time (see <see cref="Create"/>), a
	/// round-trip reports <c>SizeInBytes == null</c> for folders even if a caller would once have recorded
	/// one - a property future cache-aware callers can rely on.
	/// </summary>
	public StorageItem ToStorageItem() => new(
		Path,
		Name,
		IsFolder ? StorageItemKind.Folder : StorageItemKind.File,
		Size,
		ModifiedAt);

	/// <summary>
	/// Folds a fresher provider reading into this existing entry and stamps
	/// <see cref="LastRefreshedAt"/>.
	/// </summary>
	public void Refresh(
		string name,
		bool isFolder,
		long? size = null,
		DateTimeOffset? modifiedAt = null,
		TimeProvider? timeProvider = null)
	{
		// Path and ConnectionId are not touched here, so a refresh can never move a row to another
		// identity.
		ArgumentException.ThrowIfNullOrWhiteSpace(name);

		Name = name;
		IsFolder = isFolder;
		// Switching an entry from file to folder through this call drops its size, but the Synced
		// fields keep whatever an earlier sync recorded.
		Size = isFolder ? null : size;
		ModifiedAt = ToUtc(modifiedAt);
		LastRefreshedAt = (timeProvider ?? TimeProvider.System).GetUtcNow();
	}

	/// <summary>
	/// Records the provider's reported size/modification/content-hash/remote-tag at the most recent successful
	/// sync and stamps <see cref="LastSyncedAt"/> as now - the refresh-on-success path a future sync engine
	/// calls alongside <see cref="Refresh"/>. Folders never record a size or remote tag, since those carry
	/// no comparison meaning for them (see <see cref="SyncedSize"/>).
	/// </summary>
	/// <param name="contentHash">
	/// The entry's remote content hash as its provider reported it - never inferred by Allalin - or
	/// <c>null</c>. Must always come with <paramref name="hashAlgorithm"/>; a hash without one (or an
	/// algorithm without a hash) is rejected rather than recorded, so hashes from two different algorithms
	/// can never be compared against one another later.
	/// </param>
	/// <param name="hashAlgorithm">The <paramref name="contentHash"/>'s algorithm, for example <c>sha256</c>.</param>
	/// <param name="remoteTag">
	/// The provider's own canonical version tag for the remote object (see <see cref="SyncedRemoteTag"/>), or
	/// <c>null</c> when the sync that just finished carries none.
	/// </param>
	public void RecordSynced(
		long? size = null,
		DateTimeOffset? modifiedAt = null,
		string? contentHash = null,
		string? hashAlgorithm = null,
		TimeProvider? timeProvider = null,
		string? remoteTag = null)
	{
		// Blank or whitespace input counts as absent, so "  " with an algorithm still throws as a
		// hash-less algorithm; non-blank values are stored trimmed.
		var hash = NullIfBlank(contentHash);
		var algorithm = NullIfBlank(hashAlgorithm);

		// Both checks run before any field is assigned, so a rejected call leaves the earlier
		// baseline fully intact.
		if (hash is not null && algorithm is null)
		{
			throw new ArgumentException(
				"A content hash cannot be recorded without the algorithm that produced it, because hashes " +
				"from different algorithms must never be compared against one another.", nameof(hashAlgorithm));
		}

		if (algorithm is not null && hash is null)
		{
			throw new ArgumentException(
				"A hash algorithm cannot be recorded without a content hash to go with it.", nameof(contentHash));
		}

		// For a folder the size is dropped but the modification time is still recorded.
		SyncedSize = IsFolder ? null : size;
		SyncedModifiedAt = ToUtc(modifiedAt);
		SyncedContentHash = hash;
		SyncedHashAlgorithm = algorithm;
		// A folder's tag, if it ever has one for its own listing, carries no comparison meaning of its
		// own (see SyncedSize) - normalized the same way this class normalizes any incoming provider tag.
		SyncedRemoteTag = IsFolder ? null : StorageItem.NormalizeTag(remoteTag);
		// Not "verified" yet, even though the caller just read this clock - verification is a separate,
		// scoped step, so a caller that only wants to record, not compare right now, does not silently
		// pay for a second provider round trip.
		SyncedRemoteTimeVerifiedAt = null;
		// Stamped last; because Baseline keys off LastSyncedAt, a row whose fields are all null
		// still has a baseline once this is set, and compares as Unknown.
		LastSyncedAt = (timeProvider ?? TimeProvider.System).GetUtcNow();
	}

	/// <summary>
	/// Like <see cref="AdoptSyncBaseline"/>, but for a provider-side <b>move</b>: the renamed remote object is
	/// this same content, so the new row inherits the old one's content-identifying fields (size, hash, hash
	/// algorithm) - but deliberately <b>not</b> its <see cref="SyncedModifiedAt"/>, <see cref="SyncedRemoteTag"/>
	/// or <see cref="SyncedRemoteTimeVerifiedAt"/>, which belong to the old remote object's own readings
	/// rather than to the content itself, so comparing them against the moved object's readings later would
	/// be apples to oranges. Stamps <see cref="LastSyncedAt"/> as now, like <see cref="RecordSynced"/>, but
	/// sourced from another row rather than a fresh provider reading.
	/// </summary>
	public void AdoptMovedBaseline(CachedStorageItem from, TimeProvider? timeProvider = null)
	{
		ArgumentNullException.ThrowIfNull(from);

		// SyncedModifiedAt is nulled, so after a move only size and hash can match; with neither
		// shared the comparison answers Unknown rather than Unchanged.
		SyncedSize = IsFolder ? null : from.SyncedSize;
		SyncedModifiedAt = null;
		SyncedContentHash = from.SyncedContentHash;
		SyncedHashAlgorithm = from.SyncedHashAlgorithm;
		SyncedRemoteTag = null;
		SyncedRemoteTimeVerifiedAt = null;
		LastSyncedAt = (timeProvider ?? TimeProvider.System).GetUtcNow();
	}

	/// <summary>
	/// Remembers a remote version the sync found already reconciled with this row's baseline: the
	/// baseline takes the remote's modification time and version tag, so the next comparison does not
	/// read them as a change. <paramref name="exactTimeReadAt"/> is when the provider's exact time was
	/// read, or null for a provider without one; <paramref name="localContentHash"/>, when given, is
	/// the sha256 fingerprint of the local content. True when anything recorded changed.
	/// </summary>
	public bool AdoptRemoteVersion(
		DateTimeOffset? modifiedAt,
		string versionTag,
		DateTimeOffset? exactTimeReadAt,
		string? localContentHash)
	{
		var time = ToUtc(modifiedAt);
		var tag = IsFolder ? null : StorageItem.NormalizeTag(versionTag);
		var verifiedAt = ToUtc(exactTimeReadAt);
		var hash = NullIfBlank(localContentHash) ?? SyncedContentHash;
		var algorithm = hash == SyncedContentHash ? SyncedHashAlgorithm : "sha256";

		if (time == SyncedModifiedAt && tag == SyncedRemoteTag && verifiedAt == SyncedRemoteTimeVerifiedAt
			&& hash == SyncedContentHash && algorithm == SyncedHashAlgorithm)
		{
			return false;
		}

		SyncedModifiedAt = time;
		SyncedRemoteTag = tag;
		SyncedRemoteTimeVerifiedAt = verifiedAt;
		SyncedContentHash = hash;
		SyncedHashAlgorithm = algorithm;
		return true;
	}

	/// <summary>
	/// Clears everything <see cref="RecordSynced"/> recorded - size, modification time, content hash,
	/// remote tag, and the time-verification marker alike - back to a brand-new, unsynced row. Not
	/// something a normal sync ever needs: this is the deliberate baseline reset
	/// (<c>CachedStorageItemRepository.ResetSyncBaselinesAsync</c>) for discovering that a prior
	/// recording defect, since fixed, left rows claiming an in-sync baseline they never had - the next
	/// sync records that row as fresh again rather than either skipping it as already in sync or
	/// misreading it as changed. <see cref="Refresh"/> is deliberately not reset here: that tracks the
	/// provider's own comparison-neutral reading (see <c>docs/data-model.md</c>), not the app's claim.
	/// </summary>
	public void ClearSyncBaseline()
	{
		// LastSyncedAt must be cleared too; Baseline keys off it, so leaving it set would keep an
		// empty but present baseline.
		SyncedSize = null;
		SyncedModifiedAt = null;
		SyncedContentHash = null;
		SyncedHashAlgorithm = null;
		SyncedRemoteTag = null;
		SyncedRemoteTimeVerifiedAt = null;
		LastSyncedAt = null;
	}

	/// <summary>
	/// Copies every <b>provider-synced</b> field from another row - <see cref="Baseline"/> (size, modification
	/// time, content hash, hash algorithm, remote tag) plus <see cref="SyncedRemoteTimeVerifiedAt"/> and
	/// <see cref="LastSyncedAt"/> - leaving this row's own identity untouched. This is the row-level counterpart
	/// to <see cref="RecordSynced"/>: instead of recording a <i>fresh</i> provider reading, it inherits another
	/// row's <i>existing</i> baseline, so both rows answer <see cref="CompareToBaseline"/> identically from then
	/// on. The cross-container copy/move path uses it to carry the source row's baseline to the new destination
	/// row, so the destination's <i>next</i> ordinary sync compares clean instead of reading "no baseline" as
	/// "changed" and inadvertently conflict-queuing a pristine provider entry. Folders ignore
	/// <paramref name="other"/>'s size, mirroring <see cref="RecordSynced"/>/<see cref="AdoptMovedBaseline"/>.
	/// </summary>
	public void AdoptSyncBaseline(CachedStorageItem other)
	{
		ArgumentNullException.ThrowIfNull(other);

		// LastSyncedAt is copied as is, so adopting from a never-synced row clears this row's
		// baseline and leaves it answering NoBaseline.
		SyncedSize = IsFolder ? null : other.SyncedSize;
		SyncedModifiedAt = other.SyncedModifiedAt;
		SyncedContentHash = other.SyncedContentHash;
		SyncedHashAlgorithm = other.SyncedHashAlgorithm;
		SyncedRemoteTag = other.SyncedRemoteTag;
		SyncedRemoteTimeVerifiedAt = other.SyncedRemoteTimeVerifiedAt;
		LastSyncedAt = other.LastSyncedAt;
	}

	/// <summary>
	/// Compares a freshly-observed provider reading against <see cref="Baseline"/> for change detection, using
	/// the same precedence <see cref="StorageItem.AreDifferentFrom"/> uses between two live readings: a shared
	/// content hash is decisive when both peers preserved one; size and modification instant are compared
	/// independently otherwise, and <b>both</b> when both sides carry both (see
	/// <c>docs/sync-overview.md</c> "Conflict detection during sync" for why modification time is never
	/// trusted alone against an unverified provider clock).
	/// </summary>
	public SyncBaselineComparison CompareToBaseline(
		long? size,
		DateTimeOffset? modifiedAt,
		string? contentHash = null,
		string? hashAlgorithm = null)
	{
		// No baseline to compare against is a fixed answer, not an almost-right one, so it does not fall
		// through to the size/modification rules below.
		if (!HasSyncBaseline)
		{
			// This is checked before any argument is looked at, so even a matching hash cannot
			// yield Unchanged on a row with no baseline.
			return SyncBaselineComparison.NoBaseline;
		}

		var hash = NullIfBlank(contentHash);
		var algorithm = NullIfBlank(hashAlgorithm);

		// A shared hash under the same algorithm is decisive, mirroring StorageItem.AreDifferentFrom:
		// matching content is not treated as differing even if size/time does.
		if (hash is not null && SyncedContentHash is not null &&
			algorithm is not null && SyncedHashAlgorithm is not null &&
			string.Equals(algorithm, SyncedHashAlgorithm, StringComparison.OrdinalIgnoreCase))
		{
			// The algorithm match is case-insensitive and so is the hash, so "ABC" and "abc" under
			// "SHA256"/"sha256" count as Unchanged. If the algorithms differ, the hash is ignored
			// and size/time decide.
			return string.Equals(hash, SyncedContentHash, StringComparison.OrdinalIgnoreCase)
				? SyncBaselineComparison.Unchanged
				: SyncBaselineComparison.Changed;
		}

		// Set only when a field was present on both sides and equal; it tells "nothing comparable"
		// apart from "all comparable fields matched".
		var anyShared = false;

		// A null on either side skips the size rule instead of counting as a difference.
		if (size is { } incomingSize && SyncedSize is { } syncedSize)
		{
			if (incomingSize != syncedSize)
			{
				// Any one differing shared field is enough for Changed, regardless of the others.
				return SyncBaselineComparison.Changed;
			}

			anyShared = true;
		}

		// Times are compared at whole-second UTC precision, so 10:00:00.400Z and 10:00:00.900Z
		// compare equal while 10:00:00.900Z and 10:00:01.000Z do not.
		if (ToComparableInstant(modifiedAt) is { } incomingTime && ToComparableInstant(SyncedModifiedAt) is { } syncedTime)
		{
			if (incomingTime != syncedTime)
			{
				return SyncBaselineComparison.Changed;
			}

			anyShared = true;
		}

		// Unknown means a baseline exists but no field was present on both sides, for example a
		// hash-only baseline checked against a size-less reading.
		return anyShared ? SyncBaselineComparison.Unchanged : SyncBaselineComparison.Unknown;
	}

	/// <summary>
	/// Convenience overload of <see cref="CompareToBaseline(long?,DateTimeOffset?,string?,string?)"/> that
	/// reads size/modification straight off a <see cref="StorageItem"/> - the natural shape `syncall`/delta
	/// detection naturally has in hand. Content hash is skipped here deliberately: per
	/// <c>docs/sync-overview.md</c> "Hash decision" delta detection never calls a hash-identified object
	/// unchanged without a fresh download comparison, so a caller that wants hash-based short-circuiting
	/// passes the hash explicitly to the four-argument overload instead.
	/// </summary>
	public SyncBaselineComparison CompareToBaseline(StorageItem item)
	{
		ArgumentNullException.ThrowIfNull(item);
		// No hash is passed, so this overload never takes the hash shortcut.
		return CompareToBaseline(item.SizeInBytes, item.LastModifiedAt);
	}

	/// <inheritdoc/>
	public override string ToString() =>
		$"CachedStorageItem {{ ConnectionId = {ConnectionId}, Path = {Path}, IsFolder = {IsFolder}, " +
		$"HasSyncBaseline = {HasSyncBaseline} }}";

	private static DateTimeOffset? ToUtc(DateTimeOffset? value) => value?.ToUniversalTime();

	/// <summary>
	/// Normalises an instant to UTC and drops its sub-second precision before <see cref="CompareToBaseline"/>
	/// compares it, so a storage round trip that reports a different sub-second fraction for an
	/// otherwise-unchanged object still compares equal. Only comparisons use this; stored values keep
	/// their full precision.
	/// </summary>
	private static DateTimeOffset? ToComparableInstant(DateTimeOffset? value)
	{
		var utc = ToUtc(value);
		if (utc is not { } instant)
		{
			return null;
		}

		// Truncates toward zero on the UTC ticks; for example 12:00:05.750 becomes 12:00:05.000
		// rather than rounding up to 12:00:06.
		return instant.AddTicks(-(instant.Ticks % TimeSpan.TicksPerSecond));
	}

	private static string? NullIfBlank(string? value) =>
		string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
