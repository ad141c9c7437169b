using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace Allalin.Core;

/// <summary>Discovers and advertises reachable Allalin peers through connection-less mDNS and DNS-SD on the local network, with no external infrastructure.</summary>
public sealed partial class LanDiscovery : IDisposable, IAsyncDisposable
{
	/// <summary>The number of probe datagrams sent before announcing begins.</summary>
	private const int ProbeCount = 3;

	/// <summary>The number of unsolicited announcements sent as a burst before periodic readvertisement begins.</summary>
	private const int AnnounceCount = 2;

	/// <summary>How many conflicts within one burst window are renamed at once before probing backs off.</summary>
	private const int ConflictBurstLimit = 15;

	/// <summary>The lifetime, capped at ten seconds by RFC 6762, that a unicast reply to a query from an ephemeral port carries.</summary>
	private const uint LegacyUnicastTimeToLiveSeconds = 10;

	/// <summary>Two conflicts closer together than this belong to one burst and are renamed at once.</summary>
	private static readonly TimeSpan ConflictBurstWindow = TimeSpan.FromSeconds(10);

	/// <summary>The pause before renaming again after a burst, so two peers that are out of step back off instead of looping.</summary>
	private static readonly TimeSpan ConflictBackoff = TimeSpan.FromSeconds(5);

	/// <summary>How long the final goodbye datagrams may take before the transport is closed anyway; a peer that misses them simply waits for its advertisement to expire.</summary>
	private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(1);

	private readonly LanDiscoveryOptions _options;
	private readonly ILanNetworkSource _network;
	private readonly Func<IMdnsTransport> _createTransport;
	private readonly TimeProvider _time;
	private readonly LanServiceAdvertisement _advertisement;
	private readonly LanDeviceTable _table;
	private readonly object _sync = new();
	private readonly SemaphoreSlim _lifecycle = new(1, 1);
	private readonly Queue<DateTimeOffset> _recentConflicts = new();
	private CancellationTokenSource? _run;
	private IMdnsTransport? _transport;
	private CancellationTokenSource? _receiving;
	private Task _maintenance = Task.CompletedTask;
	private Task _receive = Task.CompletedTask;
	private IReadOnlyList<LanInterface> _interfaces = [];
	private string _interfacesSignature = string.Empty;
	private LanDiscoveryState _state;
	private AdvertisingPhase _phase;
	private int _phaseStep;
	private DateTimeOffset _nextAdvertisingStep;
	private DateTimeOffset _nextBrowse;
	private TimeSpan _browseInterval;
	private DateTimeOffset? _networkChangedAt;
	private DateTimeOffset? _retryOpenAt;
	private List<(LanInterface Interface, byte[] Packet)> _deferredGoodbyes = [];
	private bool _disposed;

	private enum AdvertisingPhase
	{
		Silent,
		Probing,
		Announcing,
		Advertising
	}

	/// <summary>Creates a discovery instance that uses connection-less mDNS and DNS-SD multicast and does not join a session until asked.</summary>
	public LanDiscovery(LanDiscoveryOptions options) : this(Validated(options), new SystemLanNetworkSource(), static () => new UdpMdnsTransport(), TimeProvider.System)
	{
	}

	internal LanDiscovery(LanDiscoveryOptions options, ILanNetworkSource network, Func<IMdnsTransport> createTransport, TimeProvider time, string? advertisementId = null)
	{
		ArgumentNullException.ThrowIfNull(options);
		ArgumentNullException.ThrowIfNull(network);
		ArgumentNullException.ThrowIfNull(createTransport);
		ArgumentNullException.ThrowIfNull(time);
		options.Validate();
		_options = options;
		_network = network;
		_createTransport = createTransport;
		_time = time;
		_advertisement = new LanServiceAdvertisement(options, advertisementId);
		_table = new LanDeviceTable(_advertisement.Id, options.AllowNonPrivateNetworks, options.MaximumDevices, options.ResolveTimeout);
		_browseInterval = options.FirstBrowseInterval;
	}

	/// <summary>Occurs when a peer is added, confirmed, or expired.</summary>
	public event EventHandler<LanDeviceChangedEventArgs>? DeviceChanged;

	/// <summary>Occurs when the receive transport closes or reopens.</summary>
	public event EventHandler<LanDiscoveryStateChangedEventArgs>? StateChanged;

	/// <summary>Gets the receive transport state.</summary>
	public LanDiscoveryState State
	{
		get
		{
			lock (_sync)
				return _state;
		}
	}

	/// <summary>Gets a snapshot of unexpired Allalin peers observed on an allowed link, without stable device identifiers.</summary>
	public IReadOnlyList<LanDevice> Devices
	{
		get
		{
			lock (_sync)
				return _table.Devices;
		}
	}

	/// <summary>Gets the DNS-SD instance label as it was accepted on the network, which can differ from the requested name after a conflict rename.</summary>
	internal string AdvertisedInstanceLabel
	{
		get
		{
			lock (_sync)
				return _advertisement.InstanceName.Labels[0];
		}
	}

	/// <summary>Gets whether the service has finished probing and announcing.</summary>
	internal bool IsAdvertising
	{
		get
		{
			lock (_sync)
				return _phase == AdvertisingPhase.Advertising;
		}
	}

	/// <summary>Opens receive mode without waiting for a peer to appear.</summary>
	public async Task StartAsync(CancellationToken cancellationToken = default)
	{
		await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			if (_run is not null)
				return;
			_run = new CancellationTokenSource();
			// The network-change handler is subscribed before the first open, so a change during
			// the open still schedules a later reopen.
			_network.Changed += OnNetworkChanged;
			await ReopenAsync(_run.Token).ConfigureAwait(false);
			CancellationToken token = _run.Token;
			// The token is captured before Task.Run, so the maintenance loop keeps the token it
			// started with.
			_maintenance = Task.Run(() => MaintainAsync(token), CancellationToken.None);
		}
		finally
		{
			_lifecycle.Release();
		}
	}

	/// <summary>Sends goodbyes, closes the receive transport, and ends expiry maintenance.</summary>
	public async Task StopAsync()
	{
		await _lifecycle.WaitAsync().ConfigureAwait(false);
		try
		{
			if (_run is null)
				return;
			_network.Changed -= OnNetworkChanged;
			// Maintenance is cancelled and awaited before goodbyes are sent, so it cannot send an
			// announcement after the goodbye. Goodbyes are sent before the transport is closed,
			// because they need it.
			await _run.CancelAsync().ConfigureAwait(false);
			await IgnoreFailures(_maintenance).ConfigureAwait(false);
			await SendGoodbyesAsync().ConfigureAwait(false);
			await CloseTransportAsync().ConfigureAwait(false);
			IReadOnlyList<LanDeviceChangedEventArgs> changes;
			lock (_sync)
			{
				changes = _table.Clear();
				_interfaces = [];
				_interfacesSignature = string.Empty;
				_networkChangedAt = null;
				_retryOpenAt = null;
				_deferredGoodbyes = [];
			}
			Raise(changes);
			_run.Dispose();
			_run = null;
			SetState(LanDiscoveryState.Stopped, null);
		}
		finally
		{
			_lifecycle.Release();
		}
	}

	/// <summary>Queries immediately and waits for <paramref name="timeout"/>. Continuous discovery causes already-known peers to answer on their own schedule.</summary>
	public async Task<IReadOnlyList<LanDevice>> DiscoverAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
	{
		ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);
		await StartAsync(cancellationToken).ConfigureAwait(false);
		IMdnsTransport? transport;
		IReadOnlyList<(LanInterface Interface, byte[] Packet)> queries;
		lock (_sync)
		{
			// When the transport is not running, the current table is returned without sending a
			// query or waiting.
			if (_state != LanDiscoveryState.Running)
				return _table.Devices;
			DateTimeOffset now = _time.GetUtcNow();
			transport = _transport;
			queries = BrowseQueries(now);
			// An explicit discovery restarts the browse backoff, so the next periodic queries come
			// quickly again.
			_browseInterval = _options.FirstBrowseInterval;
			_nextBrowse = now + _browseInterval;
		}
		await SendAllAsync(transport, queries, cancellationToken).ConfigureAwait(false);
		await Task.Delay(timeout, _time, cancellationToken).ConfigureAwait(false);
		return Devices;
	}

	/// <summary>Stops receive mode and releases the network source.</summary>
	public void Dispose()
	{
		if (_disposed)
			return;
		try
		{
			// Dispose waits at most StopTimeout for the stop to finish. The instance is marked
			// disposed and the network source released even if the stop has not completed.
			StopAsync().Wait(StopTimeout);
		}
		catch (AggregateException)
		{
		}
		_disposed = true;
		_network.Dispose();
	}

	/// <summary>Stops receive mode and asynchronously releases the network source.</summary>
	public async ValueTask DisposeAsync()
	{
		if (_disposed)
			return;
		await StopAsync().ConfigureAwait(false);
		_disposed = true;
		_network.Dispose();
	}

	/// <summary>Applies peer expiry, reopen backoff, and debounced queries until cancellation.</summary>
	private async Task MaintainAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				await StepAsync(cancellationToken).ConfigureAwait(false);
				await Task.Delay(_options.MaintenanceInterval, _time, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				break;
			}
			catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
			{
				// Any other failure closes the transport and schedules a retry instead of ending
				// the loop.
				await ReopenLaterAsync(exception).ConfigureAwait(false);
			}
		}
	}

	private async Task StepAsync(CancellationToken cancellationToken)
	{
		DateTimeOffset now = _time.GetUtcNow();
		bool reopen;
		lock (_sync)
		{
			reopen = (_networkChangedAt is { } changed && now - changed >= _options.NetworkChangeSettleDelay) ||
				(_retryOpenAt is { } retry && now >= retry) ||
				(_transport is not null && _receive.IsCompleted);
		}
		if (reopen)
			await ReopenAsync(cancellationToken).ConfigureAwait(false);
		List<(LanInterface Interface, byte[] Packet)> outgoing = [];
		IMdnsTransport? transport;
		LanTableUpdate update;
		lock (_sync)
		{
			transport = _transport;
			update = _table.Maintain(now);
			if (transport is not null)
			{
				outgoing.AddRange(AdvertisingStep(now));
				if (now >= _nextBrowse)
				{
					outgoing.AddRange(BrowseQueries(now));
					_nextBrowse = now + _browseInterval;
					// The browse interval doubles after each periodic query, up to the configured
					// maximum. For example, starting at 1 s the queries go out at 1, 2, 4, 8 …
					// seconds apart. DiscoverAsync resets it to the first interval.
					_browseInterval = Min(_browseInterval * 2, _options.MaximumBrowseInterval);
				}
				outgoing.AddRange(Queries(update.Questions, null));
			}
		}
		Raise(update.Changes);
		await SendAllAsync(transport, outgoing, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Opens the transport on the interfaces that are on an allowed network now, unless they are the ones it
	/// already runs on. Addresses that went away are retracted first; with no eligible interface left the
	/// state becomes <see cref="LanDiscoveryState.NoPrivateNetwork"/>, and a transport that cannot be opened is
	/// retried later.
	/// </summary>
	private async Task ReopenAsync(CancellationToken cancellationToken)
	{
		IReadOnlyList<LanInterface> next = EligibleInterfaces(_network.GetInterfaces());
		string signature = string.Join(';', next.Select(i => i.Signature).Order(StringComparer.Ordinal));
		IMdnsTransport? previous;
		List<(LanInterface Interface, byte[] Packet)> goodbyes;
		lock (_sync)
		{
			_networkChangedAt = null;
			_retryOpenAt = null;
			// The same interfaces on a transport that still receives need nothing done.
			if (signature == _interfacesSignature && _transport is not null && !_receive.IsCompleted)
				return;
			previous = _transport;
			(goodbyes, _deferredGoodbyes) = _phase is AdvertisingPhase.Silent ? ([], []) : RetiredAddressGoodbyes(next);
		}
		// Goodbyes for interfaces that are gone go out on the old transport, while it still exists.
		await SendAllAsync(previous, goodbyes, cancellationToken).ConfigureAwait(false);
		await CloseTransportAsync().ConfigureAwait(false);
		IReadOnlyList<LanDeviceChangedEventArgs> forgotten;
		lock (_sync)
		{
			_interfaces = next;
			_interfacesSignature = signature;
			forgotten = _table.ForgetInterfacesExcept(next.Select(i => i.Id).ToHashSet(StringComparer.Ordinal), _time.GetUtcNow());
		}
		Raise(forgotten);
		if (next.Count == 0)
		{
			SetState(LanDiscoveryState.NoPrivateNetwork, null);
			return;
		}

		IMdnsTransport transport = _createTransport();
		try
		{
			transport.Open(next);
		}
		catch (Exception exception) when (exception is SocketException or InvalidOperationException)
		{
			await transport.DisposeAsync().ConfigureAwait(false);
			await ReopenLaterAsync(exception).ConfigureAwait(false);
			return;
		}

		lock (_sync)
		{
			DateTimeOffset now = _time.GetUtcNow();
			var receiving = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			_transport = transport;
			_receiving = receiving;
			_receive = Task.Run(() => ReceiveAsync(transport, receiving.Token), CancellationToken.None);
			// A new transport claims the name again from the start and browses at once.
			BeginProbing(now);
			_browseInterval = _options.FirstBrowseInterval;
			_nextBrowse = now;
		}
		SetState(LanDiscoveryState.Running, null);
	}

	/// <summary>
	/// The interfaces with at least one address the policy allows, each keeping only those addresses.
	/// </summary>
	private IReadOnlyList<LanInterface> EligibleInterfaces(IReadOnlyList<LanInterface> interfaces) =>
		[.. interfaces
			.Select(i => i with { Addresses = [.. i.Addresses.Where(a => LanAddressPolicy.IsAllowed(a, _options.AllowNonPrivateNetworks))] })
			.Where(i => i.CarriesIPv4 || i.CarriesIPv6)];

	/// <summary>Discards a failed transport and asks maintenance to retry after the configured interval.</summary>
	private async Task ReopenLaterAsync(Exception exception)
	{
		await CloseTransportAsync().ConfigureAwait(false);
		lock (_sync)
		{
			_interfacesSignature = string.Empty;
			_retryOpenAt = _time.GetUtcNow() + _options.ReopenRetryInterval;
		}
		SetState(LanDiscoveryState.Unavailable, exception);
	}

	/// <summary>Cancels receive work before closing the transport so workers cannot keep sending after a network change.</summary>
	private async Task CloseTransportAsync()
	{
		IMdnsTransport? transport;
		CancellationTokenSource? receiving;
		Task receive;
		lock (_sync)
		{
			transport = _transport;
			receiving = _receiving;
			receive = _receive;
			_transport = null;
			_receiving = null;
			// Closing the transport drops the phase to silent, so a reopened transport starts
			// advertising from the beginning rather than mid-burst.
			_phase = AdvertisingPhase.Silent;
		}
		// Receive work is cancelled before the transport is disposed, and awaited only afterwards,
		// so a blocked receive is released by the dispose.
		if (receiving is not null)
			await receiving.CancelAsync().ConfigureAwait(false);
		if (transport is not null)
			await transport.DisposeAsync().ConfigureAwait(false);
		await IgnoreFailures(receive).ConfigureAwait(false);
		receiving?.Dispose();
	}

	private async Task ReceiveAsync(IMdnsTransport transport, CancellationToken cancellationToken)
	{
		await foreach (MdnsDatagram datagram in transport.ReceiveAllAsync(cancellationToken).ConfigureAwait(false))
		{
			try
			{
				await HandleAsync(transport, datagram, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				return;
			}
			catch (Exception) when (!cancellationToken.IsCancellationRequested)
			{
				// One malformed or interrupted datagram must not shut down the peer table for the rest of the session.
			}
		}
	}

	private async Task HandleAsync(IMdnsTransport transport, MdnsDatagram datagram, CancellationToken cancellationToken)
	{
		if (!LanAddressPolicy.IsAllowed(datagram.Source.Address, _options.AllowNonPrivateNetworks) ||
			!MdnsMessage.TryParse(datagram.Payload.Span, out MdnsMessage message))
		{
			return;
		}
		DateTimeOffset now = _time.GetUtcNow();
		List<(LanInterface Interface, byte[] Packet)> outgoing = [];
		byte[]? unicast = null;
		IReadOnlyList<LanDeviceChangedEventArgs> changes = [];
		lock (_sync)
		{
			if (!TryFindInterface(datagram, out LanInterface? via))
				return;
			if (message.IsResponse)
			{
				// Responses are only taken from source port 5353. A reply from any other port is
				// not a multicast DNS response, so it is dropped before it can touch the peer
				// table or trigger a conflict.
				if (datagram.Source.Port != 5353)
					return;
				if (ClaimsOurInstanceName(message.AllRecords))
					HandleConflict(now);
				LanTableUpdate update = _table.Apply(message.AllRecords.Where(IsPeerRecord), via, now, datagram.Source.Address);
				changes = update.Changes;
				outgoing.AddRange(Queries(update.Questions, via));
			}
			else if (_phase == AdvertisingPhase.Probing)
			{
				// Someone else asking the same question is the expected simultaneous probe, not a conflict.
				if (LosesSimultaneousProbe(message.Authorities))
					HandleConflict(now);
			}
			else if (_phase is AdvertisingPhase.Announcing or AdvertisingPhase.Advertising)
			{
				// A query from a port other than 5353 comes from a one-shot resolver. It gets a
				// single unicast reply, with the query ID echoed, lifetimes capped at ten seconds
				// and no cache-flush bit.
				bool legacy = datagram.Source.Port != 5353;
				IReadOnlyList<LanInterface> answerInterfaces = via is null ? _interfaces : [via];
				foreach (LanInterface target in answerInterfaces)
				{
					byte[]? packet = Answer(message, target, legacy);
					if (packet is null)
						continue;
					// Only the first interface's packet is kept for a unicast reply, because a
					// unicast reply goes back to one source address. A unicast-response bit on any
					// question turns the whole reply into unicast.
					if (legacy || message.Questions.Any(static question => question.UnicastResponse))
						unicast ??= packet;
					else
						outgoing.Add((target, packet));
				}
			}
		}
		Raise(changes);
		if (unicast is not null)
			await transport.SendUnicastAsync(unicast, datagram.Source, cancellationToken).ConfigureAwait(false);
		await SendAllAsync(transport, outgoing, cancellationToken).ConfigureAwait(false);
	}

	private bool TryFindInterface(MdnsDatagram datagram, [MaybeNullWhen(false)] out LanInterface via)
	{
		via = null;
		// A datagram without an interface index is accepted whenever any interface is known. The
		// caller then gets a null interface and answers on every interface.
		if (datagram.InterfaceIndex <= 0)
			return _interfaces.Count > 0;
		// An IPv4-mapped IPv6 source is matched against the IPv4 interface index.
		bool ipv4 = datagram.Source.AddressFamily == AddressFamily.InterNetwork || datagram.Source.Address.IsIPv4MappedToIPv6;
		via = _interfaces.FirstOrDefault(i => (ipv4 ? i.IPv4Index : i.IPv6Index) == datagram.InterfaceIndex);
		return via is not null;
	}

	private bool IsPeerRecord(MdnsRecord record)
	{
		// This drops our own records and any PTR that points at our own instance, so this copy
		// never lists itself as a peer.
		return !_advertisement.IsOwnName(record.Name) && (record.Type != MdnsRecordType.Ptr || !record.Target.Equals(_advertisement.InstanceName));
	}

	private bool ClaimsOurInstanceName(IEnumerable<MdnsRecord> records)
	{
		// While silent, nothing has been claimed, so no record can conflict with us.
		if (_phase == AdvertisingPhase.Silent)
			return false;
		foreach (MdnsRecord record in records)
		{
			// Zero-lifetime records are goodbyes, and records for other names are irrelevant;
			// neither is a claim on our name.
			if (record.TimeToLiveSeconds == 0 || !record.Name.Equals(_advertisement.InstanceName))
				continue;
			if (record.Type == MdnsRecordType.Srv && !record.Target.Equals(_advertisement.HostName))
				return true;
			if (record.Type == MdnsRecordType.Txt && !_advertisement.IsOwnText(record))
				return true;
		}
		return false;
	}

	private bool LosesSimultaneousProbe(IReadOnlyList<MdnsRecord> authorities)
	{
		foreach (MdnsRecord record in authorities)
		{
			if (!record.Name.Equals(_advertisement.InstanceName))
				continue;
			if (record.Type == MdnsRecordType.Txt)
			{
				// In the tie-break for a simultaneous probe, the ordinal comparison of identifiers
				// decides. We lose when the other identifier sorts higher, or when its TXT record
				// cannot be read.
				if (!LanServiceAdvertisement.TryReadText(record.Text, out LanTextDetails details) || string.CompareOrdinal(details.Id, _advertisement.Id) > 0)
					return true;
			}
			else if (record.Type == MdnsRecordType.Srv && !record.Target.Equals(_advertisement.HostName) && !authorities.Any(static a => a.Type == MdnsRecordType.Txt))
			{
				return true;
			}
		}
		return false;
	}

	private void HandleConflict(DateTimeOffset now)
	{
		// Conflicts older than the burst window are discarded first, so the count only covers the
		// last ten seconds. The sixteenth conflict inside that window delays the next probe by the
		// backoff instead of probing at once.
		while (_recentConflicts.TryPeek(out DateTimeOffset oldest) && now - oldest > ConflictBurstWindow)
			_recentConflicts.Dequeue();
		_recentConflicts.Enqueue(now);
		// Renaming happens on every conflict, including those that are backed off; only the start
		// of probing is delayed.
		_advertisement.RenameAfterConflict();
		BeginProbing(_recentConflicts.Count > ConflictBurstLimit ? now + ConflictBackoff : now);
	}

	private void BeginProbing(DateTimeOffset at)
	{
		_phase = AdvertisingPhase.Probing;
		_phaseStep = 0;
		_nextAdvertisingStep = at;
	}

	/// <summary>Builds the next step of arbitration or announcement.</summary>
	private IEnumerable<(LanInterface Interface, byte[] Packet)> AdvertisingStep(DateTimeOffset now)
	{
		if (_phase is AdvertisingPhase.Silent or AdvertisingPhase.Advertising || now < _nextAdvertisingStep)
			return [];
		uint ttl = _advertisement.TimeToLiveSeconds;
		if (_phase == AdvertisingPhase.Probing)
		{
			// Once all probes have gone out, the phase switches to announcing. Control then falls
			// through, so the first announcement is sent in this same step rather than one
			// interval later.
			if (_phaseStep >= ProbeCount)
			{
				_phase = AdvertisingPhase.Announcing;
				_phaseStep = 0;
			}
			else
			{
				_phaseStep++;
				_nextAdvertisingStep = now + _options.ProbeInterval;
				return _interfaces.Select(via =>
				{
					MdnsMessage message = new();
					message.Questions =
					[
						new MdnsQuestion(_advertisement.InstanceName, MdnsRecordType.Any),
						new MdnsQuestion(_advertisement.HostName, MdnsRecordType.Any)
					];
					// Every authority record is stamped with the same lifetime, so a competing
					// prober compares data rather than lifetimes.
					message.Authorities = [.. new MdnsRecord[] { _advertisement.Service(ttl), _advertisement.Text(ttl) }.Concat(_advertisement.Addresses(via, ttl)).Select(record => record.With(ttl))];
					return (via, message.Encode());
				}).ToArray();
			}
		}
		// Gaps between announcements double: the first is followed by one AnnounceInterval, the
		// second by two. After AnnounceCount announcements the phase becomes Advertising, and
		// AdvertisingStep sends nothing more.
		_nextAdvertisingStep = now + _options.AnnounceInterval * (1 << _phaseStep);
		_phaseStep++;
		if (_phaseStep >= AnnounceCount)
			_phase = AdvertisingPhase.Advertising;
		List<(LanInterface Interface, byte[] Packet)> announcements = [.. _interfaces.Select(via => (via, new MdnsMessage { IsResponse = true, Answers = _advertisement.AllRecords(via, ttl) }.Encode()))];
		// Goodbyes for addresses retired on interfaces that still exist ride along with the next
		// announcement burst. They are sent exactly once and then cleared.
		announcements.AddRange(_deferredGoodbyes);
		_deferredGoodbyes = [];
		return announcements;
	}

	/// <summary>Builds goodbyes for withdrawn addresses, separating interfaces that disappeared from those that remain.</summary>
	private (List<(LanInterface Interface, byte[] Packet)> Goodbyes, List<(LanInterface Interface, byte[] Packet)> Announcements) RetiredAddressGoodbyes(IReadOnlyList<LanInterface> next)
	{
		List<(LanInterface Interface, byte[] Packet)> goodbyes = [];
		List<(LanInterface Interface, byte[] Packet)> announcements = [];
		foreach (LanInterface old in _interfaces)
		{
			LanInterface? current = next.FirstOrDefault(n => n.Id == old.Id);
			// When the interface has disappeared completely, every one of its old addresses counts
			// as retired.
			IPAddress[] retired = [.. old.Addresses.Where(a => current is null || !current.Addresses.Contains(a))];
			if (retired.Length > 0)
			{
				// Retired addresses are withdrawn with a lifetime of zero. Goodbyes for an
				// interface that has gone are returned separately from those for an interface that
				// remains, so the remaining ones can be sent with its next announcements.
				byte[] packet = new MdnsMessage { IsResponse = true, Answers = [.. _advertisement.Addresses(old with { Addresses = retired }, 0, MdnsRecordType.Any)] }.Encode();
				if (current is null)
					goodbyes.Add((old, packet));
				else
					announcements.Add((current, packet));
			}
		}
		return (goodbyes, announcements);
	}

	private IReadOnlyList<(LanInterface Interface, byte[] Packet)> BrowseQueries(DateTimeOffset now)
	{
		MdnsQuestion question = new(LanServiceAdvertisement.ServiceType, MdnsRecordType.Ptr);
		List<MdnsRecord> answers = [];
		int size = 64;
		foreach (MdnsRecord record in _table.KnownServiceAnswers(now))
		{
			// This is a rough size budget for the known-answer list: 64 bytes of overhead plus 32
			// bytes and the label length per record, stopping past 1400. With 10-character labels
			// each record costs 42, so 31 fit (64 + 31 × 42 = 1366) and the 32nd would reach 1408
			// and stops the loop.
			size += 32 + record.Target.Labels[0].Length;
			if (size > 1400)
				break;
			answers.Add(record);
		}
		byte[] packet = new MdnsMessage { Questions = [question], Answers = answers }.Encode();
		return _interfaces.Select(via => (via, packet)).ToArray();
	}

	private IReadOnlyList<(LanInterface Interface, byte[] Packet)> Queries(IReadOnlyList<MdnsQuestion> questions, LanInterface? via)
	{
		if (questions.Count == 0)
			return [];
		byte[] packet = new MdnsMessage { Questions = questions }.Encode();
		IReadOnlyList<LanInterface> targets = via is null ? _interfaces : [via];
		return targets.Select(target => (target, packet)).ToArray();
	}

	private byte[]? Answer(MdnsMessage query, LanInterface via, bool legacy)
	{
		uint ttl = _advertisement.TimeToLiveSeconds;
		List<MdnsRecord> answers = [];
		List<MdnsRecord> additional = [];
		foreach (MdnsQuestion question in query.Questions)
		{
			bool any = question.Type == MdnsRecordType.Any;
			if (question.Name.Equals(LanServiceAdvertisement.ServiceType) && (any || question.Type == MdnsRecordType.Ptr))
			{
				answers.Add(_advertisement.Pointer(ttl));
				additional.Add(_advertisement.Service(ttl));
				additional.Add(_advertisement.Text(ttl));
				additional.AddRange(_advertisement.Addresses(via, ttl));
			}
			else if (question.Name.Equals(LanServiceAdvertisement.ServiceEnumeration) && (any || question.Type == MdnsRecordType.Ptr))
			{
				answers.Add(_advertisement.EnumerationPointer(ttl));
			}
			else if (question.Name.Equals(_advertisement.InstanceName))
			{
				if (any || question.Type == MdnsRecordType.Srv)
				{
					answers.Add(_advertisement.Service(ttl));
					additional.AddRange(_advertisement.Addresses(via, ttl));
				}
				if (any || question.Type == MdnsRecordType.Txt)
					answers.Add(_advertisement.Text(ttl));
			}
			else if (question.Name.Equals(_advertisement.HostName) && question.Type is MdnsRecordType.A or MdnsRecordType.Aaaa or MdnsRecordType.Any)
			{
				answers.AddRange(_advertisement.Addresses(via, ttl, question.Type));
			}
		}
		// This is known-answer suppression. A record is left out when the querier already holds it
		// with at least half our lifetime. For example, with our lifetime of 120 s, a known answer
		// of 60 s suppresses the record (60 × 2 ≥ 120), but 59 s does not.
		answers = [.. answers.DistinctBy(r => r, RecordDataComparer.Instance).Where(record => !query.Answers.Any(known => known.HasSameDataAs(record) && known.TimeToLiveSeconds * 2 >= record.TimeToLiveSeconds))];
		if (answers.Count == 0)
			return null;
		// Additionals that already appear among the answers are dropped, so no record is sent
		// twice in one message.
		additional = [.. additional.DistinctBy(r => r, RecordDataComparer.Instance).Where(record => !answers.Any(answer => answer.HasSameDataAs(record)))];
		if (legacy)
		{
			return new MdnsMessage
			{
				Id = query.Id,
				IsResponse = true,
				Questions = [.. query.Questions.Select(static q => q with { UnicastResponse = false })],
				Answers = [.. answers.Select(r => r.With(Math.Min(r.TimeToLiveSeconds, LegacyUnicastTimeToLiveSeconds), flush: false))],
				Additionals = [.. additional.Select(r => r.With(Math.Min(r.TimeToLiveSeconds, LegacyUnicastTimeToLiveSeconds), flush: false))]
			}.Encode();
		}
		return new MdnsMessage { IsResponse = true, Answers = answers, Additionals = additional }.Encode();
	}

	/// <summary>Retracts the advertisement on every interface, allowing the stop timeout for the datagrams before the transport is closed.</summary>
	private async Task SendGoodbyesAsync()
	{
		IMdnsTransport? transport;
		IReadOnlyList<(LanInterface Interface, byte[] Packet)> packets;
		lock (_sync)
		{
			transport = _transport;
			packets = _phase is AdvertisingPhase.Advertising or AdvertisingPhase.Announcing
				? _interfaces.Select(via => (Interface: via,
						Packet: new MdnsMessage { IsResponse = true, Answers = _advertisement.AllRecords(via, 0).Where(r => r.Type != MdnsRecordType.Ptr || !r.Name.Equals(LanServiceAdvertisement.ServiceEnumeration)).ToArray() }.Encode()))
					.ToArray()
				: [];
			// Setting the phase to silent here stops any further announcements or answers to
			// queries.
			_phase = AdvertisingPhase.Silent;
		}
		using CancellationTokenSource timeout = new(StopTimeout);
		await IgnoreFailures(SendAllAsync(transport, packets, timeout.Token)).ConfigureAwait(false);
	}

	/// <summary>Sends every packet independently and tolerates an interface that disappeared between queueing and transmission.</summary>
	private static async Task SendAllAsync(IMdnsTransport? transport, IReadOnlyList<(LanInterface Interface, byte[] Packet)> packets, CancellationToken cancellationToken)
	{
		if (transport is null)
			return;
		foreach ((LanInterface via, byte[] packet) in packets)
		{
			try
			{
				// A failure on one interface must not stop packets for the others, unless the send
				// itself was cancelled.
				await transport.SendMulticastAsync(packet, via, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception exception) when ((exception is SocketException or ObjectDisposedException or OperationCanceledException) && !cancellationToken.IsCancellationRequested)
			{
			}
		}
	}

	private void OnNetworkChanged(object? sender, EventArgs e)
	{
		lock (_sync)
			_networkChangedAt = _time.GetUtcNow();
	}

	private void SetState(LanDiscoveryState state, Exception? error)
	{
		lock (_sync)
		{
			// Repeating the same state is reported again only when it comes with an error.
			if (_state == state && error is null)
				return;
			_state = state;
		}
		StateChanged?.Invoke(this, new LanDiscoveryStateChangedEventArgs(state, error));
	}

	private void Raise(IReadOnlyList<LanDeviceChangedEventArgs> changes)
	{
		foreach (LanDeviceChangedEventArgs change in changes)
			DeviceChanged?.Invoke(this, change);
	}

	private static LanDiscoveryOptions Validated(LanDiscoveryOptions options)
	{
		ArgumentNullException.ThrowIfNull(options);
		options.Validate();
		return options;
	}

	private static TimeSpan Min(TimeSpan left, TimeSpan right) => left < right ? left : right;

	private static async Task IgnoreFailures(Task task)
	{
		try
		{
			await task.ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException)
		{
		}
	}

	/// <summary>Compares records by their data for duplicate suppression.</summary>
	private sealed class RecordDataComparer : IEqualityComparer<MdnsRecord>
	{
		public static readonly RecordDataComparer Instance = new();

		public bool Equals(MdnsRecord? x, MdnsRecord? y) => x is not null && y is not null && x.HasSameDataAs(y);

		/// <summary>
		/// The hash uses only the type and name, so records with equal data must always share both.
		/// </summary>
		public int GetHashCode(MdnsRecord obj) => HashCode.Combine(obj.Type, obj.Name);
	}
}
