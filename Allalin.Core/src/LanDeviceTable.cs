/*
 * Turns received mDNS records into a table of resolved peer devices and tells the caller which
 * mDNS questions to send next. Apply caches PTR, SRV, TXT and A/AAAA records and credits hosts
 * with the datagram's source address. Maintain expires cached records, asks for refreshes late in
 * their lifetime and drops instances that stayed unresolved too long. Both paths end in Refresh,
 * which rebuilds the device set from the caches, diffs it against the previous set and queues
 * resolve questions for pointers not yet turned into devices. The five caches and the device set
 * are plain dictionaries shared by every method, with no locking of their own.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipelines;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Allalin.Core;

// All discovered Allalin devices on every eligible local network interface. Devices returns a sorted snapshot.
internal sealed class LanDeviceTable
{
	// Bounds how many addresses a single neighbour can make us store for one host.
	private const int MaxAddressesPerHost = 16;
	/// <summary>
	/// Addresses received less than a second before a cache-flush record survive the flush,
	/// following the one-second rule of mDNS cache flushing, so records from the same announcement
	/// burst do not evict each other.
	/// </summary>
	private static readonly TimeSpan CacheFlushGrace = TimeSpan.FromSeconds(1);
	/// <summary>
	/// Minimum gap between repeated resolve questions for one unresolved instance, enforced in
	/// Refresh.
	/// </summary>
	private static readonly TimeSpan ResolveRetryInterval = TimeSpan.FromSeconds(2);
	private readonly string _ownId;
	private readonly bool _allowNonPrivateNetworks;
	/// <summary>
	/// Cap on distinct instance names across the pointer, service and text caches, checked in
	/// Store; names already known bypass it.
	/// </summary>
	private readonly int _maximumInstances;
	/// <summary>
	/// How long an instance may stay pending, counted from first sight, before Maintain drops all
	/// its records.
	/// </summary>
	private readonly TimeSpan _resolveTimeout;
	/// <summary>
	/// Keyed by the PTR target, the instance name, not by the record name, which is the service
	/// type.
	/// </summary>
	private readonly Dictionary<MdnsName, CachedRecord> _pointers = [];
	private readonly Dictionary<MdnsName, CachedRecord> _services = [];
	private readonly Dictionary<MdnsName, CachedRecord> _texts = [];
	private readonly Dictionary<MdnsName, Dictionary<IPAddress, CachedRecord>> _addresses = [];
	/// <summary>
	/// Instances with a cached pointer that Project could not yet turn into a device.
	/// </summary>
	private readonly Dictionary<MdnsName, PendingResolve> _pending = [];
	/// <summary>
	/// The last projection keyed by device id; Refresh and Clear replace it wholesale so Diff can
	/// compare old and new.
	/// </summary>
	private Dictionary<string, LanDevice> _devices = new(StringComparer.Ordinal);

	public LanDeviceTable(string ownId, bool allowNonPrivateNetworks, int maximumInstances, TimeSpan resolveTimeout)
	{
		_ownId = ownId;
		_allowNonPrivateNetworks = allowNonPrivateNetworks;
		_maximumInstances = maximumInstances;
		_resolveTimeout = resolveTimeout;
	}

	/// <summary>
	/// Name order ignores case, and the ordinal id breaks ties so equal names keep a stable order;
	/// each call builds a new array.
	/// </summary>
	public IReadOnlyList<LanDevice> Devices => _devices.Values.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
		.ThenBy(d => d.Id, StringComparer.Ordinal).ToArray();

	public LanTableUpdate Apply(IEnumerable<MdnsRecord> records, LanInterface via,
		DateTimeOffset now, IPAddress? source = null)
	{
		// Materialised once because the records are enumerated twice, here and in ObserveSource.
		IReadOnlyCollection<MdnsRecord> answers = records as IReadOnlyCollection<MdnsRecord> ?? records.ToArray();
		// OrderBy is stable and puts address records last: StoreAddress only accepts hosts named
		// by a cached SRV, so a datagram carrying [AAAA host, SRV instance->host] still stores the
		// address, because the SRV is stored first.
		foreach (MdnsRecord record in answers.OrderBy(r => r.Type == MdnsRecordType.A || r.Type == MdnsRecordType.Aaaa ? 1 : 0))
		{
			switch (record.Type)
			{
				case MdnsRecordType.Ptr:
					// Only pointers from our service type to one of its instances are cached,
					// keyed by the instance.
					if (record.Name.Equals(LanServiceAdvertisement.ServiceType) && record.Target.IsChildOf(LanServiceAdvertisement.ServiceType))
						Store(_pointers, record.Target, record, via, now);
					break;
				case MdnsRecordType.Srv:
					if (record.Name.IsChildOf(LanServiceAdvertisement.ServiceType))
						Store(_services, record.Name, record, via, now);
					break;
				case MdnsRecordType.Txt:
					if (record.Name.IsChildOf(LanServiceAdvertisement.ServiceType))
						Store(_texts, record.Name, record, via, now);
					break;
				case MdnsRecordType.A or MdnsRecordType.Aaaa:
					StoreAddress(record, via, now);
					break;
			}
		}
		// Runs after storing so an SRV in this same datagram already makes its target a referenced
		// host.
		if (source is not null) ObserveSource(answers, source, via, now);
		// Apply itself adds no refresh questions; only resolve questions from Refresh come back.
		return Refresh(now, []);
	}

	public LanTableUpdate Maintain(DateTimeOffset now)
	{
		List<MdnsQuestion> questions = [];
		// Any aging pointer re-asks the one service-type question; Distinct in Refresh collapses
		// the duplicates.
		Expire(_pointers, now, questions, (_, _) => new MdnsQuestion(LanServiceAdvertisement.ServiceType, MdnsRecordType.Ptr));
		Expire(_services, now, questions, (name, _) => new MdnsQuestion(name, MdnsRecordType.Srv));
		Expire(_texts, now, questions, (name, _) => new MdnsQuestion(name, MdnsRecordType.Txt));
		foreach ((MdnsName host, Dictionary<IPAddress, CachedRecord> cached) in _addresses.ToArray())
		{
			// Re-asks the host for the type of the aging record, A or AAAA.
			Expire(cached, now, questions, (_, record) => new MdnsQuestion(host, record.Record.Type));
			// A host entry goes once it is empty or no cached SRV targets it any more, for example
			// after its SRV expired just above.
			if (cached.Count == 0 || !IsReferencedHost(host)) _addresses.Remove(host);
		}
		foreach (KeyValuePair<MdnsName, PendingResolve> item in _pending.ToArray())
		{
			(MdnsName instance, PendingResolve pending) = (item.Key, item.Value);
			// Example: with a 10 s timeout and FirstSeen at t=0, the first Maintain at t>=10 drops
			// the instance; later queries do not extend the deadline.
			if (now - pending.FirstSeen < _resolveTimeout) continue;
			// An instance that could not be resolved in time is dropped entirely.
			_pointers.Remove(instance);
			_services.Remove(instance);
			_texts.Remove(instance);
			_pending.Remove(instance);
		}
		return Refresh(now, questions);
	}

	/// <summary>
	/// Records with no interface id are kept. Only device changes are returned; Refresh's questions
	/// are discarded here, but it still stamps pending instances as queried.
	/// </summary>
	public IReadOnlyList<LanDeviceChangedEventArgs> ForgetInterfacesExcept(IReadOnlySet<string> interfaceIds, DateTimeOffset now)
	{
		bool Remove(CachedRecord cached) => cached.InterfaceId is string interfaceId
			&& !interfaceIds.Contains(interfaceId);
		RemoveWhere(_pointers, Remove);
		RemoveWhere(_services, Remove);
		RemoveWhere(_texts, Remove);
		foreach (Dictionary<IPAddress, CachedRecord> records in _addresses.Values) RemoveWhere(records, Remove);
		return Refresh(now, []).Changes;
	}

	public IReadOnlyList<LanDeviceChangedEventArgs> Clear()
	{
		_pointers.Clear();
		_services.Clear();
		_texts.Clear();
		_addresses.Clear();
		_pending.Clear();
		// The old dictionary is read as the first argument before the assignment, so Diff compares
		// it to an empty set and reports every previous device as Lost.
		return Diff(_devices, _devices = new Dictionary<string, LanDevice>(StringComparer.Ordinal));
	}

	// Known answers for a service query: cached pointers with more than half their lifetime left,
	// with the remaining lifetime as their TTL.
	public IReadOnlyList<MdnsRecord> KnownServiceAnswers(DateTimeOffset now)
	{
		// Example: TTL 120 with 70 s left gives 140 > 120, so the record is sent with TTL 70; with
		// 50 s left it is omitted. The cast drops fractional seconds.
		return _pointers.Values
			.Select(cached => new { Cached = cached, Remaining = cached.ExpiresAt - now })
			.Where(entry => entry.Remaining.TotalSeconds * 2 > entry.Cached.Record.TimeToLiveSeconds)
			.Select(entry => entry.Cached.Record.With((uint)entry.Remaining.TotalSeconds))
			.ToArray();
	}

	private void Store(Dictionary<MdnsName, CachedRecord> records, MdnsName key, MdnsRecord record,
		LanInterface? via, DateTimeOffset now)
	{
		// A zero TTL is a goodbye: the entry goes at once, whatever the instance cap.
		if (record.TimeToLiveSeconds == 0)
		{
			records.Remove(key);
			return;
		}
		// A single neighbour can repeatedly publish unique, short-lived service names. Bound that
		// growth without affecting refreshes of instances already known.
		if (!IsKnownInstance(key) && KnownInstanceCount() >= _maximumInstances) return;
		// Replacing an entry restarts its expiry and resets RefreshStage to 0.
		records[key] = new CachedRecord(record, now, via?.Id);
	}

	private void StoreAddress(MdnsRecord record, LanInterface? via, DateTimeOffset now)
	{
		MdnsName host = record.Name;
		IPAddress address = record.Address!;
		// Addresses of hosts no cached SRV names are ignored, which is why Apply stores address
		// records last.
		if (!IsReferencedHost(host) || !LanAddressPolicy.IsAllowed(address, _allowNonPrivateNetworks)) return;
		// Normalising mapped addresses stops one IPv4 host from being stored under two keys.
		if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
		// These records arrived on this interface, so give a link-local address its scope.
		address = Scoped(address, via);
		if (!_addresses.TryGetValue(host, out Dictionary<IPAddress, CachedRecord>? cached))
			_addresses[host] = cached = [];
		if (record.TimeToLiveSeconds == 0)
		{
			// A goodbye matches on address bytes only, so it removes the address whatever its
			// scope id.
			RemoveWhere(cached, existing => SameBytes(existing.Record.Address!, address));
			return;
		}
		// Only a record telling us the previous RRSet is no longer authoritative may replace it.
		if (record.CacheFlush)
			RemoveWhere(cached, existing => existing.Record.Address!.AddressFamily == address.AddressFamily
				&& existing.ReceivedAt < now - CacheFlushGrace);
		// A repeated advertisement may replace an existing address but must not keep consuming storage
		// after a malicious neighbour has shown us the per-host bound.
		if (!cached.ContainsKey(address) && cached.Count >= MaxAddressesPerHost) return;
		// Keep whether a datagram has already been received from this address.
		bool heardFrom = cached.TryGetValue(address, out CachedRecord? previous) && previous.HeardFrom;
		// The record is rebuilt from the normalised, scoped address so its Address matches the
		// dictionary key; the new entry restarts expiry and refresh stage.
		cached[address] = new CachedRecord(MdnsRecord.HostAddress(host, address, record.TimeToLiveSeconds,
			record.CacheFlush), now, via?.Id) { HeardFrom = heardFrom };
	}

	private void ObserveSource(IReadOnlyCollection<MdnsRecord> records, IPAddress source, LanInterface? via,
		DateTimeOffset now)
	{
		// Normalised and scoped the same way as stored addresses so it can match an advertised
		// key.
		IPAddress observed = Scoped(source.IsIPv4MappedToIPv6 ? source.MapToIPv4() : source, via);
		if (!LanAddressPolicy.IsAllowed(observed, _allowNonPrivateNetworks)) return;
		// Every referenced host the peer names in this datagram is credited with its source address.
		var hosts = new Dictionary<MdnsName, uint>();
		// Goodbye records name no live host and are skipped.
		foreach (MdnsRecord record in records.Where(r => r.TimeToLiveSeconds != 0))
		{
			MdnsName? host = record.Type switch
			{
				MdnsRecordType.A or MdnsRecordType.Aaaa => record.Name,
				MdnsRecordType.Srv when record.Name.IsChildOf(LanServiceAdvertisement.ServiceType) => record.Target,
				_ => null
			};
			// Keeps the largest TTL naming the host; for example an SRV with TTL 120 and an A with
			// TTL 4500 give 4500 to a newly observed entry.
			if (host is not null && IsReferencedHost(host)) hosts[host] = Math.Max(hosts.GetValueOrDefault(host), record.TimeToLiveSeconds);
		}
		foreach ((MdnsName host, uint ttlSeconds) in hosts)
		{
			if (!_addresses.TryGetValue(host, out Dictionary<IPAddress, CachedRecord>? cached))
				_addresses[host] = cached = [];
			// An existing entry is only marked, not refreshed; a new one is added only under the
			// per-host bound and never as a cache flush.
			if (cached.TryGetValue(observed, out CachedRecord? existing)) existing.HeardFrom = true;
			else if (cached.Count < MaxAddressesPerHost) cached[observed] = new CachedRecord(
				MdnsRecord.HostAddress(host, observed, ttlSeconds), now, via?.Id) { HeardFrom = true };
		}
	}

	// A link-local address is only usable with the zone of the interface it was received on.
	private static IPAddress Scoped(IPAddress address, LanInterface? via) =>
		address.IsIPv6LinkLocal && via is not null && via.IPv6Index > 0
			? new IPAddress(address.GetAddressBytes(), via.IPv6Index) : address;

	/// <summary>
	/// Projects devices, diffs them and replaces the set, then prunes pending instances and queues
	/// resolve questions for unresolved pointers.
	/// </summary>
	private LanTableUpdate Refresh(DateTimeOffset now, List<MdnsQuestion> questions)
	{
		(Dictionary<string, LanDevice> devices, HashSet<MdnsName> resolved) = Project();
		IReadOnlyList<LanDeviceChangedEventArgs> changes = Diff(_devices, devices);
		_devices = devices;

		foreach (MdnsName name in _pending.Keys.ToArray())
		{
			// Pending ends when the pointer is gone or the instance has become a device.
			if (!_pointers.ContainsKey(name) || resolved.Contains(name)) _pending.Remove(name);
		}
		foreach (MdnsName instance in _pointers.Keys)
		{
			if (resolved.Contains(instance)) continue;
			// First sight of an unresolved pointer starts its timeout clock.
			if (!_pending.TryGetValue(instance, out PendingResolve? pending)) _pending[instance] = pending = new PendingResolve(now);
			// Ask again at most once every retry interval.
			if (pending.LastQueried is { } lastQueried && now - lastQueried < ResolveRetryInterval) continue;
			// LastQueried is null on the first pass, so the first questions go out immediately.
			pending.LastQueried = now;
			questions.AddRange(ResolveQuestions(instance));
		}
		// Refresh and resolve questions that coincide are merged under MdnsQuestion's equality.
		return new LanTableUpdate(changes, questions.Distinct().ToArray());
	}

	private IEnumerable<MdnsQuestion> ResolveQuestions(MdnsName instance)
	{
		// Asks only for what is missing; addresses are asked for only once the SRV, and so its
		// target, is known.
		if (!_services.TryGetValue(instance, out CachedRecord? service)) yield return new MdnsQuestion(instance, MdnsRecordType.Srv);
		if (!_texts.ContainsKey(instance)) yield return new MdnsQuestion(instance, MdnsRecordType.Txt);
		if (service is not null && (!_addresses.TryGetValue(service.Record.Target, out Dictionary<IPAddress, CachedRecord>? addresses)
			|| addresses.Count <= 0))
		{
			// Both A and AAAA are asked because the host's address family is not known yet.
			yield return new MdnsQuestion(service.Record.Target, MdnsRecordType.A);
			yield return new MdnsQuestion(service.Record.Target, MdnsRecordType.Aaaa);
		}
	}

	/// <summary>
	/// An instance becomes a device only with a cached pointer, an SRV with a non-zero port, a
	/// readable TXT whose id is not our own, and at least one address for the SRV target.
	/// </summary>
	private (Dictionary<string, LanDevice> Devices, HashSet<MdnsName> Resolved) Project()
	{
		var candidates = new Dictionary<string, (LanDevice Device, DateTimeOffset LastHeard)>(StringComparer.Ordinal);
		var resolved = new HashSet<MdnsName>();
		foreach ((MdnsName instance, CachedRecord pointer) in _pointers)
		{
			if (!_services.TryGetValue(instance, out CachedRecord? service) || service.Record.Port == 0
				|| !_texts.TryGetValue(instance, out CachedRecord? textRecord)
				|| !LanServiceAdvertisement.TryReadText(textRecord.Record.Text, out LanTextDetails? text)
				|| string.Equals(text.Id, _ownId, StringComparison.OrdinalIgnoreCase)
				|| !_addresses.TryGetValue(service.Record.Target, out Dictionary<IPAddress, CachedRecord>? addressRecords)
				|| addressRecords.Count == 0) continue;
			resolved.Add(instance);
			// Without a TXT name, the first label of the instance name is cleaned and limited to
			// 200.
			var device = new LanDevice(text.Id, text.Name ?? LanServiceAdvertisement.CleanName(instance.Labels[0], 200),
				text.ProtocolVersion, text.MinimumProtocolVersion, service.Record.Port,
				[.. addressRecords.Keys], [.. addressRecords.Where(a => a.Value.HeardFrom).Select(a => a.Key)]);
			// When several instances carry one id, the one heard most recently across PTR, SRV and
			// TXT wins; on a tie the first enumerated stays. All of them count as resolved.
			DateTimeOffset heard = new[] { pointer.ReceivedAt, service.ReceivedAt, textRecord.ReceivedAt }.Max();
			if (!candidates.TryGetValue(text.Id, out (LanDevice Device, DateTimeOffset LastHeard) existing)
				|| heard > existing.LastHeard) candidates[text.Id] = (device, heard);
		}
		return (candidates.ToDictionary(e => e.Key, e => e.Value.Device, StringComparer.Ordinal), resolved);
	}

	/// <summary>
	/// Reports Appeared for new ids, Updated when HasSameDetailsAs is false, and Lost for ids
	/// missing from next.
	/// </summary>
	private static List<LanDeviceChangedEventArgs> Diff(Dictionary<string, LanDevice> previous,
		Dictionary<string, LanDevice> next)
	{
		var changes = new List<LanDeviceChangedEventArgs>();
		foreach ((string id, LanDevice device) in next)
		{
			if (!previous.TryGetValue(id, out LanDevice? old)) changes.Add(new LanDeviceChangedEventArgs(LanDeviceChangeKind.Appeared, device));
			else if (!old.HasSameDetailsAs(device)) changes.Add(new LanDeviceChangedEventArgs(LanDeviceChangeKind.Updated, device));
		}
		foreach ((string id, LanDevice device) in previous) if (!next.ContainsKey(id)) changes.Add(new LanDeviceChangedEventArgs(LanDeviceChangeKind.Lost, device));
		return changes;
	}

	private static void Expire<TKey>(Dictionary<TKey, CachedRecord> records, DateTimeOffset now,
		List<MdnsQuestion> questions, Func<TKey, CachedRecord, MdnsQuestion> question) where TKey : notnull
	{
		foreach ((TKey key, CachedRecord cached) in records.ToArray())
		{
			// Expired entries are removed without a question.
			if (now >= cached.ExpiresAt)
			{
				records.Remove(key);
				continue;
			}
			// Refresh at 80% and 90% of the record lifetime.
			double life = (now - cached.ReceivedAt).TotalSeconds / (cached.ExpiresAt - cached.ReceivedAt).TotalSeconds;
			int stage = life >= 0.90 ? 2 : life >= 0.80 ? 1 : 0;
			if (stage <= cached.RefreshStage) continue;
			cached.RefreshStage = stage;
			questions.Add(question(key, cached));
		}
	}

	private static void RemoveWhere<TKey>(Dictionary<TKey, CachedRecord> records, Func<CachedRecord, bool> predicate)
		where TKey : notnull
	{
		// Iterates a snapshot so entries can be removed during the loop.
		foreach ((TKey key, CachedRecord cached) in records.ToArray()) if (predicate(cached)) records.Remove(key);
	}

	/// <summary>
	/// Linear scan of the SRV cache on each call.
	/// </summary>
	private bool IsReferencedHost(MdnsName host) => _services.Values.Any(s => s.Record.Target.Equals(host));
	private bool IsKnownInstance(MdnsName instance) => _pointers.ContainsKey(instance) || _services.ContainsKey(instance) || _texts.ContainsKey(instance);
	/// <summary>
	/// Counts each name once even when it appears in several caches.
	/// </summary>
	private int KnownInstanceCount() => _pointers.Keys.Union(_services.Keys).Union(_texts.Keys).Count();
	/// <summary>
	/// Ignores scope id; addresses of other families never match.
	/// </summary>
	private static bool SameBytes(IPAddress left, IPAddress right) =>
		left.AddressFamily == right.AddressFamily && (left.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
		&& left.GetAddressBytes().AsSpan().SequenceEqual(right.GetAddressBytes());

	/// <summary>
	/// One cached record with its receive and expiry times; RefreshStage and HeardFrom are mutated
	/// in place.
	/// </summary>
	private sealed class CachedRecord
	{
		public CachedRecord(MdnsRecord record, DateTimeOffset receivedAt, string? interfaceId)
		{
			Record = record;
			ReceivedAt = receivedAt;
			ExpiresAt = receivedAt + TimeSpan.FromSeconds(record.TimeToLiveSeconds);
			InterfaceId = interfaceId;
		}
		public MdnsRecord Record { get; }
		public DateTimeOffset ReceivedAt { get; }
		public DateTimeOffset ExpiresAt { get; }
		public string? InterfaceId { get; }
		/// <summary>
		/// 0 before any refresh question, 1 after the 80% question, 2 after the 90% one.
		/// </summary>
		public int RefreshStage { get; set; }
		// True once a datagram naming the host has been received from this very address.
		public bool HeardFrom { get; set; }
	}
	/// <summary>
	/// Timing for one unresolved instance: FirstSeen drives the timeout and LastQueried drives the
	/// retry interval.
	/// </summary>
	private sealed class PendingResolve
	{
		public PendingResolve(DateTimeOffset firstSeen) { FirstSeen = firstSeen; }
		public DateTimeOffset FirstSeen { get; }
		public DateTimeOffset? LastQueried { get; set; }
	}
}
