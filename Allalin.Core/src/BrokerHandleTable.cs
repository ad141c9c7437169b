namespace Allalin.Core;

/// <summary>The broker's in-memory record of every open handle, under one lock.</summary>
internal sealed class BrokerHandleTable
{
    /// <summary>The most ended sessions remembered after their handles are gone.</summary>
    private const int RememberedEndings = 1024;

    private readonly ConnectionBrokerOptions _options;
    private readonly Lock _sync = new();
    private readonly Dictionary<Guid, BrokerHandle> _handles = [];
    private readonly Dictionary<Guid, int> _perDevice = [];
    private readonly Dictionary<Guid, (SharingPeer Owner, SharedConnectionSessionEnd Reason)> _ended = [];
    private readonly Queue<Guid> _endedOrder = [];

    public BrokerHandleTable(ConnectionBrokerOptions options) => _options = options;

    /// <summary>
    /// Taken under the lock, but the value may be stale as soon as it is returned.
    /// </summary>
    public int Count { get { using (_sync.EnterScope()) return _handles.Count; } }

    public int CountFor(Guid deviceId) { using (_sync.EnterScope()) return _perDevice.GetValueOrDefault(deviceId); }

    /// <summary>Whether a new handle for this device fits under both ceilings. Advisory only: <see cref="TryAdd"/> is the check.</summary>
    public bool HasRoomFor(Guid deviceId)
    {
        using (_sync.EnterScope())
            return _handles.Count < _options.MaximumHandles && _perDevice.GetValueOrDefault(deviceId) < _options.MaximumHandlesPerDevice;
    }

    /// <summary>
    /// Records a handle, unless either ceiling is already reached. The per-device
    /// ceiling is what stops one device from consuming the whole table and
    /// refusing the handles of every other device.
    /// </summary>
    public bool TryAdd(BrokerHandle handle, DateTimeOffset now)
    {
        using (_sync.EnterScope())
        {
            // Both limits are checked and the count is raised under one lock, so two concurrent
            // adds cannot both take the last free slot.
            var perDevice = _perDevice.GetValueOrDefault(handle.Owner.DeviceId);
            if (_handles.Count >= _options.MaximumHandles || perDevice >= _options.MaximumHandlesPerDevice)
                return false;
            // A new handle starts out borrowed by the operation that opened it, so it must be
            // returned before it can be borrowed again, closed idle or expired.
            handle.LastUsed = now;
            handle.InUse = true;
            _handles.Add(handle.Id, handle);
            _perDevice[handle.Owner.DeviceId] = perDevice + 1;
            return true;
        }
    }

    /// <summary>Borrows the handle for one operation, or null if it is gone or of the wrong kind.</summary>
    public T? Borrow<T>(SharingPeer peer, Guid handleId, Guid connectionId, DateTimeOffset now)
        where T : BrokerHandle
    {
        using (_sync.EnterScope())
            return _handles.TryGetValue(handleId, out var handle)
                && handle is T typed && handle.Owner == peer && handle.Request.ConnectionId == connectionId && !handle.InUse
                    ? ReturnTyped(handle, typed, now) : null;

        static T ReturnTyped(BrokerHandle handle, T typed, DateTimeOffset now)
        {
            handle.InUse = true;
            handle.LastUsed = now;
            return typed;
        }
    }

    /// <summary>
    /// Releases a borrowed handle. Returns it only when it was detached while it was
    /// in use and has no more remote operation running on it: otherwise it would be
    /// disposed while one of its streams is still being read.
    /// </summary>
    public BrokerHandle? Return(BrokerHandle handle, DateTimeOffset now)
    {
        using (_sync.EnterScope())
        {
            handle.InUse = false;
            handle.LastUsed = now;
            // A detached handle is returned to the caller, which disposes it, because it is no
            // longer in the table. A handle still in the table returns null and stays open.
            return handle.Detached ? handle : null;
        }
    }

    /// <summary>Detaches a handle that may still be in use, for the caller to dispose once it returns.</summary>
    public BrokerHandle? RemoveBorrowed(BrokerHandle handle)
    {
        using (_sync.EnterScope())
        {
            // Clearing InUse first means no later Return is needed for this handle to count as
            // released.
            handle.InUse = false;
            DetachLocked(handle);
            return handle;
        }
    }

    /// <summary>
    /// Detaches a handle only if this peer owns it and it is not in use: the close
    /// request path, which must not dispose a stream another task is reading.
    /// </summary>
    public BrokerHandle? RemoveIfIdle(SharingPeer peer, Guid handleId, Guid connectionId)
    {
        using (_sync.EnterScope())
            if (_handles.TryGetValue(handleId, out var handle) && handle.Owner == peer && handle.Request.ConnectionId == connectionId && !handle.InUse)
            {
                DetachLocked(handle);
                return handle;
            }
            else return null;
    }

    /// <summary>Detaches every idle handle last used at or before the cutoff.</summary>
    public List<BrokerHandle> RemoveIdleSince(DateTimeOffset cutoff)
        => RemoveWhere(handle => !handle.InUse && handle.LastUsed <= cutoff);

    /// <summary>How many open handles belong to a session.</summary>
    public int CountInSession(Guid sessionId)
    {
        using (_sync.EnterScope()) { return _handles.Values.Count(handle => handle.SessionId == sessionId); }
    }

    /// <summary>Why this session's handles are gone, if it ended and they were detached this process.</summary>
    public SharedConnectionSessionEnd? EndingOf(SharingPeer peer, Guid handleId)
    {
        using (_sync.EnterScope())
            return _ended.TryGetValue(handleId, out var ending) && ending.Owner == peer ? ending.Reason : null;
    }

    /// <summary>Detaches every handle of a session, remembering why so a later request can say so.</summary>
    public List<BrokerHandle> RemoveSession(Guid sessionId, SharedConnectionSessionEnd reason)
    {
        // The removal and the recording of endings take the lock separately, so for a moment a
        // handle can be gone while its ending is not yet known.
        var detached = RemoveWhere(handle => handle.SessionId == sessionId, out var disposed);
        using (_sync.EnterScope())
        {
            foreach (var handle in disposed)
                if (_ended.TryAdd(handle.Id, (handle.Owner, reason)))
                    _endedOrder.Enqueue(handle.Id);
            // Oldest endings are dropped first. With the limit of 1024, adding the 1025th ending
            // forgets the earliest one.
            while (_endedOrder.Count > RememberedEndings)
                _ended.Remove(_endedOrder.Dequeue());
        }
        return detached;
    }

    /// <summary>Detaches every handle held by one device, for revocation of the whole device.</summary>
    public List<BrokerHandle> RemoveDevice(Guid deviceId)
        => RemoveWhere(handle => handle.Owner.DeviceId == deviceId);

    /// <summary>Detaches every handle.</summary>
    public List<BrokerHandle> RemoveAll()
        => RemoveWhere(_ => true);

    private List<BrokerHandle> RemoveWhere(Func<BrokerHandle, bool> matches)
    {
        return RemoveWhere(matches, out _);
    }

    /// <summary>
    /// Detaches the handles that match and returns the idle ones. Busy ones are
    /// canceled, since their external operations are still running and must stop,
    /// and are disposed by their last operation rather than by the one doing the detaching.
    /// </summary>
    private List<BrokerHandle> RemoveWhere(Func<BrokerHandle, bool> matches, out List<BrokerHandle> removed)
    {
        var idle = new List<BrokerHandle>();
        var busy = new List<BrokerHandle>();
        using (_sync.EnterScope())
            foreach (var handle in _handles.Values.Where(matches).ToList())
            {
                DetachLocked(handle);
                (handle.InUse ? busy : idle).Add(handle);
            }
        // Both lists are reported to the caller so every detached handle, busy ones included, can
        // have its session ending remembered, while only the idle ones are handed over for
        // disposal.
        removed = [.. idle, .. busy];
        // Cancellation runs after the lock is released, so callbacks registered on the token never
        // run while the table is locked. A lifetime already disposed by its last operation is
        // skipped.
        foreach (var handle in busy)
            try { handle.Lifetime.Cancel(); }
            catch (ObjectDisposedException) { }
        return idle;
    }

    private void DetachLocked(BrokerHandle handle)
    {
        // Detaching is idempotent, so a handle removed by two paths decrements its device count
        // only once.
        if (handle.Detached)
            return;
        handle.Detached = true;
        _handles.Remove(handle.Id);
        var perDevice = _perDevice.GetValueOrDefault(handle.Owner.DeviceId);
        // A device's count is removed rather than kept at zero, so the dictionary holds only
        // devices that still have handles.
        if (perDevice > 1)
            _perDevice[handle.Owner.DeviceId] = perDevice - 1;
        else
            _perDevice.Remove(handle.Owner.DeviceId);
    }
}
