/*
 * Holds the settings for LAN discovery as init-only properties, with public defaults taken from
 * LanSharingProtocol and interval settings only this assembly can set; Validate throws on the
 * first setting found out of range, in the order written.
 */
using System;

namespace Allalin.Core;

public sealed class LanDiscoveryOptions
{
    public int Port { get; init; } = LanSharingProtocol.DefaultPort;

    public int ProtocolVersion { get; init; } = LanSharingProtocol.CurrentVersion;

    public int MinimumProtocolVersion { get; init; } = LanSharingProtocol.MinimumCompatibleVersion;

    public required string DeviceName { get; init; }

    /// <summary>
    /// LanServiceAdvertisement advertises this as whole seconds, so 90.7 seconds becomes a TTL of
    /// 90.
    /// </summary>
    public TimeSpan RecordTimeToLive { get; init; } = TimeSpan.FromSeconds(120);

    public TimeSpan ResolveTimeout { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan NetworkChangeSettleDelay { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan MaximumBrowseInterval { get; init; } = TimeSpan.FromMinutes(15);

    public TimeSpan ReopenRetryInterval { get; init; } = TimeSpan.FromSeconds(30);

    public int MaximumDevices { get; init; } = 256;

    public bool AllowNonPrivateNetworks { get; init; }

    internal TimeSpan ProbeInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    internal TimeSpan AnnounceInterval { get; init; } = TimeSpan.FromSeconds(1);

    internal TimeSpan FirstBrowseInterval { get; init; } = TimeSpan.FromSeconds(1);

    internal TimeSpan MaintenanceInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    internal void Validate()
    {
        if (string.IsNullOrWhiteSpace(DeviceName))
        {
            throw new ArgumentException("A device name is required.", nameof(DeviceName));
        }

        ArgumentOutOfRangeException.ThrowIfLessThan(Port, 1);
        // The 1 to 65535 range keeps Port within the ushort that the service record carries it as.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(Port, 65535);
        ArgumentOutOfRangeException.ThrowIfLessThan(MinimumProtocolVersion, 1);
        // Versions must form a non-empty range: the defaults 1 and 1 pass, while version 1 with
        // minimum 2 throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(ProtocolVersion, MinimumProtocolVersion);
        ArgumentOutOfRangeException.ThrowIfLessThan(RecordTimeToLive, TimeSpan.FromSeconds(1));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(ResolveTimeout, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(NetworkChangeSettleDelay, TimeSpan.Zero);
        // This is checked against the internal FirstBrowseInterval, so with its one-second default
        // any smaller maximum throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(MaximumBrowseInterval, FirstBrowseInterval);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(ReopenRetryInterval, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaximumDevices, 1);
    }
}
