using Allalin.Security;

namespace Allalin.UI;

/// <summary>
/// The prompt that asks the user to approve pairing a device, as an
/// <see cref="IDevicePairingApprover"/>.
/// </summary>
public abstract class DevicePairingPrompts : IDevicePairingApprover
{
    /// <inheritdoc />
    public abstract Task<bool> ApproveAsync(DevicePairingRequest request, CancellationToken cancellationToken);
}
