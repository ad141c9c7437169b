namespace Allalin.Data;

/// <summary>
/// Compares the local file system and the remote provider for a path against what the cache last
/// knew, and says which side - if either - changed since the two were last in agreement.
/// </summary>
/// <remarks>
/// Each side is compared against what this connection last agreed with the provider. Where no such
/// agreement is recorded, the two sides are compared with each other instead, and identical content
/// is no conflict at all.
/// </remarks>
public static class ConflictDetector
{
    /// <summary>
    /// Compares both sides of one item against what is cached for it and the last recorded
    /// agreement with the provider.
    /// </summary>
    /// <param name="cached">The cached row for the path.</param>
    /// <param name="local">
    /// The file on this machine, or <see cref="SyncFileState.Missing"/>.
    /// </param>
    /// <param name="remote">
    /// The provider's current stat for the path, or <see cref="SyncFileState.Missing"/>.
    /// </param>
    /// <param name="options">The comparison tolerances; <see langword="null"/> uses <see cref="ConflictDetectionOptions.Default"/>.</param>
    /// <returns>What was found for the path and both of its sides.</returns>
    public static ConflictDetectionResult Detect(
        CachedStorageItem cached,
        SyncFileState local,
        SyncFileState remote,
        ConflictDetectionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(cached);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        // Folders carry no content to compare, so they are always reported unchanged whatever
        // either side holds.
        if (cached.IsFolder)
        {
            return new ConflictDetectionResult(
                ConflictVerdict.Unchanged,
                SyncSideChange.Unchanged,
                SyncSideChange.Unchanged,
                local,
                remote,
                cached.Baseline);
        }

        // With no recorded agreement there is nothing to measure either side against, so the sides
        // are compared with each other.
        if (!cached.HasSyncBaseline)
        {
            return WithoutABaseline(local, remote);
        }

        var resolved = options ?? ConflictDetectionOptions.Default;

        var localChange = ClassifyLocal(cached, local, resolved);
        var remoteChange = ClassifyRemote(cached, remote, resolved);

        return new ConflictDetectionResult(Combine(localChange, remoteChange), localChange, remoteChange, local, remote, cached.Baseline);
    }

    /// <summary>
    /// Compares the two sides with each other, when there is no agreement recorded to anchor either
    /// back to.
    /// </summary>
    /// <param name="local">The file on this machine, or <see cref="SyncFileState.Missing"/>.</param>
    /// <param name="remote">The provider's current stat, or <see cref="SyncFileState.Missing"/>.</param>
    /// <returns>
    /// <see cref="ConflictVerdict.Conflict"/> when both sides exist and disagree, otherwise
    /// <see cref="ConflictVerdict.Unchanged"/>; each side is <see cref="SyncSideChange.NoBaseline"/>
    /// and <see cref="ConflictDetectionResult.Baseline"/> is <see langword="null"/>.
    /// </returns>
    public static ConflictDetectionResult DetectWithNothingCached(SyncFileState local, SyncFileState remote)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);

        return WithoutABaseline(local, remote);
    }

    /// <summary>
    /// Compares a local state against the cache's own last record of the remote copy.
    /// </summary>
    /// <param name="cached">The cached row for the path.</param>
    /// <param name="local">The file on this machine, or <see cref="SyncFileState.Missing"/>.</param>
    /// <param name="options">The comparison tolerances; <see langword="null"/> uses <see cref="ConflictDetectionOptions.Default"/>.</param>
    /// <returns>
    /// The same finding <see cref="Detect"/> would produce against a remote state taken from the
    /// cached row's size and modified time.
    /// </returns>
    public static ConflictDetectionResult DetectAgainstTheLastListing(
        CachedStorageItem cached,
        SyncFileState local,
        ConflictDetectionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(cached);

        // The remote side here is only the size and modified time the cache holds, with no version
        // tag or hash, so the remote classification rests on the baseline comparison and the
        // timestamp rule.
        return Detect(cached, local, SyncFileState.Present(cached.Size, cached.ModifiedAt), options);
    }

    private static ConflictDetectionResult WithoutABaseline(SyncFileState local, SyncFileState remote)
    {
        // A side that is missing never makes a conflict here, since with no baseline it cannot be
        // told whether it was deleted or never existed.
        var verdict = local.Exists && remote.Exists && SidesDisagree(local, remote)
            ? ConflictVerdict.Conflict
            : ConflictVerdict.Unchanged;

        return new ConflictDetectionResult(
            verdict,
            SyncSideChange.NoBaseline,
            SyncSideChange.NoBaseline,
            local,
            remote,
            null);
    }

    /// <summary>
    /// Says what, if anything, changed on the remote side since it was last in agreement with what
    /// this connection recorded.
    /// </summary>
    internal static SyncSideChange ClassifyRemote(CachedStorageItem cached, SyncFileState remote, ConflictDetectionOptions options)
    {
        if (!remote.Exists)
        {
            return SyncSideChange.Deleted;
        }

        // Matching version tags decide it, unless both sizes are known and differ.
        if (remote.VersionTag is { } remoteVersionTag && cached.SyncedRemoteTag is { } syncedVersionTag)
        {
            // Equal tags count as unchanged only when the sizes cannot contradict them; a size
            // missing on either side lets the tag decide alone.
            if (string.Equals(remoteVersionTag, syncedVersionTag, StringComparison.Ordinal) &&
                (remote.Size is not { } remoteSize || cached.SyncedSize is not { } cachedSyncedSize ||
                remoteSize == cachedSyncedSize))
            {
                return SyncSideChange.Unchanged;
            }

            // Once both tags are present they settle it outright, so the baseline comparison and
            // the timestamp check below are skipped.
            return SyncSideChange.Changed;
        }

        // Anything the baseline comparison cannot call either way becomes Unknown, so someone is
        // asked rather than a change being assumed.
        var change = cached.CompareToBaseline(remote.Size, remote.ModifiedAt, remote.ContentHash, remote.HashAlgorithm) switch
        {
            SyncBaselineComparison.Unchanged => SyncSideChange.Unchanged,
            SyncBaselineComparison.Changed => SyncSideChange.Changed,
            _ => SyncSideChange.Unknown,
        };

        // A remote copy that looks unchanged but was modified well after the last sync still counts
        // as changed.
        return change == SyncSideChange.Unchanged && WasRewrittenAfterTheSync(cached, remote, options)
            ? SyncSideChange.Changed
            : change;
    }

    /// <summary>
    /// Says whether the remote copy's modified time lies past the last sync by more than the remote
    /// clock tolerance, when neither a synced modified time nor a synced version tag was recorded.
    /// </summary>
    internal static bool WasRewrittenAfterTheSync(
        CachedStorageItem cached,
        SyncFileState remote,
        ConflictDetectionOptions options)
    {
        // Only used when nothing more reliable than the last sync time was recorded.
        if (cached.SyncedModifiedAt is null &&
            cached.SyncedRemoteTag is null &&
            remote.ModifiedAt is { } remoteModifiedAt &&
            cached.LastSyncedAt is { } agreedAt)
        {
            // Strictly greater: a remote time exactly at the sync plus the tolerance is not a
            // rewrite. With a sync at 12:00 and the default tolerance, 12:10:00 is ignored and
            // 12:10:01 counts.
            return remoteModifiedAt > agreedAt + options.RemoteClockTolerance;
        }

        return false;
    }

    /// <summary>
    /// Says what, if anything, changed on the local side since the connection last agreed.
    /// </summary>
    private static SyncSideChange ClassifyLocal(CachedStorageItem cached, SyncFileState local, ConflictDetectionOptions options)
    {
        if (!local.Exists)
        {
            return SyncSideChange.Deleted;
        }

        // A comparable content hash decides the comparison whenever one was recorded.
        if (ComparableHashes(local.ContentHash, local.HashAlgorithm, cached.SyncedContentHash, cached.SyncedHashAlgorithm))
        {
            // The hash is treated as text whose letter case carries no meaning, so upper- and
            // lower-case spellings of the same hex digest are equal.
            return string.Equals(local.ContentHash, cached.SyncedContentHash, StringComparison.OrdinalIgnoreCase)
                ? SyncSideChange.Unchanged
                : SyncSideChange.Changed;
        }

        var sizeComparable = false;
        if (local.Size is { } localSize && cached.SyncedSize is { } syncedSize)
        {
            // A size change alone proves an edit, so the timestamp check is not needed.
            if (localSize != syncedSize)
            {
                return SyncSideChange.Changed;
            }

            sizeComparable = true;
        }

        // Reached both when the sizes match and when no size is comparable; a late write overrides
        // either.
        if (WasWrittenAfterTheSync(cached, local, options))
        {
            return SyncSideChange.Changed;
        }

        // Nothing shows a difference; without a comparable size, neither is claimed.
        return sizeComparable ? SyncSideChange.Unchanged : SyncSideChange.Unknown;
    }

    /// <summary>
    /// Says whether a local write landed after the last sync by more than the local write tolerance.
    /// </summary>
    private static bool WasWrittenAfterTheSync(CachedStorageItem cached, SyncFileState local, ConflictDetectionOptions options)
    {
        if (!options.TreatALocalWriteAfterTheSyncAsAChange)
        {
            return false;
        }

        if (local.ModifiedAt is { } localModifiedAt && cached.LastSyncedAt is { } lastSyncedAt)
        {
            // With the default 2 seconds, a write at 12:00:02 after a sync at 12:00:00 is ignored
            // and one at 12:00:03 counts as a change.
            return localModifiedAt > lastSyncedAt + options.LocalWriteTolerance;
        }

        return false;
    }

    /// <summary>
    /// Maps the two sides' findings to the path's verdict.
    /// </summary>
    private static ConflictVerdict Combine(SyncSideChange local, SyncSideChange remote)
    {
        // Gone from both sides leaves nothing to decide.
        if (local == SyncSideChange.Deleted && remote == SyncSideChange.Deleted)
        {
            // This test has to come before the moved checks, which would otherwise call a double
            // deletion a conflict.
            return ConflictVerdict.Unchanged;
        }

        var localMoved = local is SyncSideChange.Changed or SyncSideChange.Deleted;
        var remoteMoved = remote is SyncSideChange.Changed or SyncSideChange.Deleted;

        // Checked before Unknown, so two sides that both moved are a conflict even when the other
        // findings are doubtful.
        if (localMoved && remoteMoved)
        {
            return ConflictVerdict.Conflict;
        }

        // An Unknown on either side outranks a one-sided change, so a side that may also have
        // moved is never reported as the only one.
        if (local == SyncSideChange.Unknown || remote == SyncSideChange.Unknown)
        {
            return ConflictVerdict.Unknown;
        }

        if (localMoved)
        {
            return ConflictVerdict.LocalChanged;
        }

        if (remoteMoved)
        {
            return ConflictVerdict.RemoteChanged;
        }

        return ConflictVerdict.Unchanged;
    }

    private static bool SidesDisagree(SyncFileState local, SyncFileState remote)
    {
        if (ComparableHashes(local.ContentHash, local.HashAlgorithm, remote.ContentHash, remote.HashAlgorithm))
        {
            return !string.Equals(local.ContentHash, remote.ContentHash, StringComparison.OrdinalIgnoreCase);
        }

        // Without comparable hashes only a size difference counts; equal or unknown sizes are
        // taken as agreement.
        return local.Size is { } localSize && remote.Size is { } remoteSize && localSize != remoteSize;
    }

    /// <summary>
    /// Hashes compare only when both values and both algorithm names are present and the names
    /// match ignoring case; hashes from different algorithms would always differ.
    /// </summary>
    private static bool ComparableHashes(string? hash, string? algorithm, string? otherHash, string? otherAlgorithm)
    {
        return hash is not null &&
               otherHash is not null &&
               algorithm is not null &&
               otherAlgorithm is not null &&
               string.Equals(algorithm, otherAlgorithm, StringComparison.OrdinalIgnoreCase);
    }
}
