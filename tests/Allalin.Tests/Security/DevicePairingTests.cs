/*
 * Starts two devices before each test, each in its own subfolder of a fresh temporary directory,
 * and disposes them and deletes the directory afterwards. Each Device opens one vault under a
 * random 32-byte key and builds an identity store and a trusted-device list on that vault. Pairing
 * is built over both stores with a scripted Approver, and sharing is built over pairing with an
 * authorizer that turns down "private". Tests pair from the laptop to the desktop, then check both
 * trusted lists, the approval requests each side recorded, and the answers or failures of requests
 * sent over a session.
 */
using System.Net;
using System.Security.Cryptography;
using Allalin.Security;
using Xunit;

namespace Allalin.Tests.Security;

/// <summary>
/// Two devices on loopback, each with its own vault, identity and trusted-device list, pairing
/// and then carrying requests over a device session, as AppServices joins them.
/// </summary>
public sealed class DevicePairingTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory, and vault
    /// files never carry over from one test to the next.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("allalin-pairing-").FullName;
    private Device _laptop = null!;
    private Device _desktop = null!;

    public async ValueTask InitializeAsync()
    {
        // Separate subfolders keep the two vaults apart, and with them the two identities and
        // trusted lists.
        _laptop = await Device.StartAsync(Path.Combine(_directory, "laptop"), "Laptop");
        _desktop = await Device.StartAsync(Path.Combine(_directory, "desktop"), "Desktop");
    }

    public async ValueTask DisposeAsync()
    {
        // The devices' vault files sit inside the directory, so the devices are disposed before
        // the recursive delete.
        await _laptop.DisposeAsync();
        await _desktop.DisposeAsync();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task Two_devices_that_both_approve_trust_each_other()
    {
        // Only the laptop starts the pairing, yet the desktop's list is also checked: the incoming
        // side records the laptop on its own.
        var result = await _laptop.Pairing.PairAsync([_desktop.Endpoint]);

        Assert.Equal(DevicePairingOutcome.Trusted, result.Outcome);
        Assert.Equal("Desktop", result.Device!.Name);
        Assert.Equal(_desktop.Id, result.Device.DeviceId);
        var onDesktop = Assert.Single(await _desktop.Trusted.ListAsync());
        Assert.Equal((_laptop.Id, "Laptop"), (onDesktop.DeviceId, onDesktop.Name));

        // Both people were shown the same code, each from their own side.
        var asked = Assert.Single(_laptop.Approver.Requests);
        // Each Approver records every request it is shown, so Assert.Single on both sides means
        // each person was asked exactly once.
        var answered = Assert.Single(_desktop.Approver.Requests);
        Assert.Equal(asked.VerificationCode, answered.VerificationCode);
        // The same pairing is seen as Outgoing from the side that started it and as Incoming on
        // the other.
        Assert.Equal((DevicePairingDirection.Outgoing, DevicePairingDirection.Incoming), (asked.Direction, answered.Direction));
        // The expected fingerprint was read from the desktop's public identity in StartAsync, so
        // the laptop was shown the desktop's real key.
        Assert.Equal(_desktop.Fingerprint, asked.PeerFingerprint);
    }

    /// <summary>
    /// The outcome is reported from the laptop's side: a refusal by its own Approver gives
    /// DeclinedHere, and a refusal by the desktop gives DeclinedByPeer.
    /// </summary>
    [Theory]
    [InlineData(false, true, DevicePairingOutcome.DeclinedHere)]
    [InlineData(true, false, DevicePairingOutcome.DeclinedByPeer)]
    public async Task A_pairing_either_person_declines_trusts_nobody(bool laptopApproves, bool desktopApproves, DevicePairingOutcome expected)
    {
        // Approver returns whatever Answer holds when it is asked, so both answers must be set
        // before PairAsync.
        _laptop.Approver.Answer = laptopApproves;
        _desktop.Approver.Answer = desktopApproves;

        var result = await _laptop.Pairing.PairAsync([_desktop.Endpoint]);

        Assert.Equal(expected, result.Outcome);
        Assert.Null(result.Device);
        Assert.Empty(await _laptop.Trusted.ListAsync());
        Assert.Empty(await _desktop.Trusted.ListAsync());
    }

    [Fact]
    public async Task A_device_that_is_not_listening_or_not_accepted_is_not_paired()
    {
        // The port is copied before StopAsync, so the endpoint names a port where nothing listens
        // any more.
        var closed = new IPEndPoint(IPAddress.Loopback, _desktop.Endpoint.Port);
        await _desktop.Pairing.StopAsync();
        var refused = await _laptop.Pairing.PairAsync([closed]);
        // With a single endpoint given, the result records a single attempt, and that attempt
        // names the endpoint that was tried.
        Assert.Equal(DeviceLinkFailure.ConnectionRefused, refused.Failure);
        Assert.Equal(closed, Assert.Single(refused.Attempts).Endpoint);

        // The laptop accepts nobody, so the desktop's attempt is turned away at the door.
        var turnedAway = new TaskCompletionSource<IPAddress>();
        // TrySetResult keeps only the first refused address, so further refused attempts do not
        // throw inside the event handler.
        _laptop.Pairing.IncomingLinkRefused += (_, address) => turnedAway.TrySetResult(address);
        // The AcceptConnectionsFrom lambda in StartAsync reads Accepts each time it runs, so
        // changing it after listening has begun still takes effect.
        _laptop.Accepts = false;
        var result = await _desktop.Pairing.PairAsync([_laptop.Endpoint]);
        Assert.Equal(DevicePairingOutcome.Failed, result.Outcome);
        Assert.Equal(IPAddress.Loopback, await turnedAway.Task);
        // The refusal comes before any approval, so the laptop's person is never asked.
        Assert.Empty(_laptop.Approver.Requests);
    }

    [Fact]
    public async Task A_paired_device_answers_a_request_over_a_session()
    {
        // The handler reverses the body, so the answer shows that the desktop ran it: { 1, 2, 3 }
        // comes back as { 3, 2, 1 }.
        _desktop.Sharing.Register("echo", (request, _) =>
            Task.FromResult<ReadOnlyMemory<byte>>(request.Body.ToArray().Reverse().ToArray()));
        // Only the desktop's sharing is started, because it is the side that answers; the laptop
        // only sends.
        _desktop.Sharing.Start();
        await _laptop.Pairing.PairAsync([_desktop.Endpoint]);

        var answer = await _laptop.Sharing.SendAsync(_desktop.Id, [_desktop.Endpoint], "echo", new byte[] { 1, 2, 3 });

        Assert.Equal(new byte[] { 3, 2, 1 }, answer);
        // A session fetched after the send points at the same peer, and PingAsync gives a round
        // trip that is checked only loosely, against five seconds.
        var session = await _laptop.Sharing.GetSessionAsync(_desktop.Id, [_desktop.Endpoint]);
        Assert.Equal(_desktop.Id, session.Peer.DeviceId);
        Assert.True(await session.PingAsync() < TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// "missing" has no handler, so it gives UnknownOperation. "refused" throws
    /// DeviceRequestRejectedException, which gives Rejected. "private" is registered but
    /// RefusesPrivate denies it, which also gives Rejected. "broken" throws another exception,
    /// which gives RemoteFailure.
    /// </summary>
    [Theory]
    [InlineData("missing", DeviceSessionFailure.UnknownOperation)]
    [InlineData("refused", DeviceSessionFailure.Rejected)]
    [InlineData("private", DeviceSessionFailure.Rejected)]
    [InlineData("broken", DeviceSessionFailure.RemoteFailure)]
    public async Task A_request_the_device_cannot_carry_out_fails_with_its_reason(string operation, DeviceSessionFailure expected)
    {
        _desktop.Sharing.Register("refused", (_, _) => throw new DeviceRequestRejectedException());
        _desktop.Sharing.Register("private", (_, _) => Task.FromResult(ReadOnlyMemory<byte>.Empty));
        _desktop.Sharing.Register("broken", (_, _) => throw new InvalidOperationException("disk on fire"));
        _desktop.Sharing.Start();
        await _laptop.Pairing.PairAsync([_desktop.Endpoint]);

        var failure = await Assert.ThrowsAsync<DeviceSessionException>(() =>
            _laptop.Sharing.SendAsync(_desktop.Id, [_desktop.Endpoint], operation, ReadOnlyMemory<byte>.Empty));

        Assert.Equal(expected, failure.Failure);
        // The session survives a failed request.
        Assert.True((await _laptop.Sharing.GetSessionAsync(_desktop.Id, [_desktop.Endpoint])).IsOpen);
    }

    [Fact]
    public async Task A_device_that_is_no_longer_trusted_gets_no_session()
    {
        // The desktop is listening for sessions but nothing is paired yet, so the first attempt
        // fails as NotTrusted.
        _desktop.Sharing.Start();
        Assert.Equal(DeviceLinkFailure.NotTrusted, (await Assert.ThrowsAsync<DeviceLinkException>(() =>
            _laptop.Sharing.OpenSessionAsync(_desktop.Id, [_desktop.Endpoint]))).Failure);

        await _laptop.Pairing.PairAsync([_desktop.Endpoint]);
        // Trust is removed on the desktop alone, and that is enough for the laptop's next session
        // to be refused.
        await _desktop.Trusted.RemoveAsync(_laptop.Id);

        var refused = await Assert.ThrowsAsync<DeviceLinkException>(() =>
            _laptop.Sharing.OpenSessionAsync(_desktop.Id, [_desktop.Endpoint]));
        Assert.Equal(DeviceLinkFailure.NotTrusted, refused.Failure);
    }

    /// <summary>One Allalin: its encrypted vault, identity, trusted devices, pairing and sharing.</summary>
    private sealed class Device : IAsyncDisposable
    {
        private EncryptedFileCredentialStore _vault = null!;
        private DeviceIdentityStore _identities = null!;

        public TrustedDeviceStore Trusted { get; private set; } = null!;
        public DevicePairing Pairing { get; private set; } = null!;
        public DeviceSharingService Sharing { get; private set; } = null!;
        public Approver Approver { get; } = new();
        public bool Accepts { get; set; } = true;
        public IPEndPoint Endpoint { get; private set; } = null!;
        public Guid Id { get; private set; }
        public string Fingerprint { get; private set; } = "";

        /// <summary>
        /// The order matters: vault, then the two stores that share it, then pairing over them,
        /// then sharing over pairing, then listening. Port 0 lets the system pick a free port,
        /// which StartListening returns for the endpoint.
        /// </summary>
        public static async Task<Device> StartAsync(string directory, string name)
        {
            var device = new Device();
            // The key is random and kept nowhere else, so this vault can be opened only by this
            // Device.
            device._vault = EncryptedFileCredentialStore.OpenOrCreate(Path.Combine(directory, "credentials.vault"),
                RandomNumberGenerator.GetBytes(32));
            device._identities = new DeviceIdentityStore(device._vault);
            device.Trusted = new TrustedDeviceStore(device._vault);
            device.Pairing = new DevicePairing(device._identities, device.Trusted, new DevicePairingOptions
            {
                DeviceName = name,
                ListenAddress = IPAddress.Loopback,
                Port = 0,
                AcceptConnectionsFrom = address => device.Accepts && IPAddress.IsLoopback(address),
            }, device.Approver);
            device.Sharing = new DeviceSharingService(device.Pairing, device._identities, device.Trusted,
                requestAuthorizer: new RefusesPrivate());
            device.Endpoint = new IPEndPoint(IPAddress.Loopback, device.Pairing.StartListening());
            var identity = await device._identities.GetPublicIdentityAsync();
            (device.Id, device.Fingerprint) = (identity.DeviceId, identity.Fingerprint);
            return device;
        }

        /// <summary>
        /// Teardown runs in reverse order of construction: sharing and pairing go before the stores
        /// they use, and the vault goes last.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Sharing.DisposeAsync();
            await Pairing.DisposeAsync();
            Trusted.Dispose();
            _identities.Dispose();
            _vault.Dispose();
        }
    }

    /// <summary>The person in front of a device, answering every pairing request the same way.</summary>
    private sealed class Approver : IDevicePairingApprover
    {
        public bool Answer { get; set; } = true;
        public List<DevicePairingRequest> Requests { get; } = [];

        public Task<bool> ApproveAsync(DevicePairingRequest request, CancellationToken cancellationToken)
        {
            // The list is locked while adding, so requests that arrive at the same time cannot
            // corrupt it; the tests read it only after PairAsync completes.
            lock (Requests) Requests.Add(request);
            return Task.FromResult(Answer);
        }
    }

    /// <summary>Allows every operation but "private".</summary>
    private sealed class RefusesPrivate : IDeviceRequestAuthorizer
    {
        /// <summary>
        /// Returning false for "private" is what makes that operation end as Rejected in the
        /// failure test.
        /// </summary>
        public ValueTask<bool> AuthorizeAsync(DeviceRequest request, CancellationToken cancellationToken)
            => ValueTask.FromResult(request.Operation != "private");
    }
}
