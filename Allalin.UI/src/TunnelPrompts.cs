namespace Allalin.UI;

/// <summary>
/// The ways the UI asks the person using it anything about a tunnel, kept away from any Window so the
/// decision can be made in the view model.
/// </summary>
public abstract class TunnelPrompts
{
    /// <summary>
    /// Whether a tunnel is to be removed. A tunnel that is <paramref name="isRunning"/> has its connection
    /// closed in the same action.
    /// </summary>
    public abstract Task<bool> ConfirmTunnelDeleteAsync(string tunnelName, bool isRunning, CancellationToken cancellationToken = default);
}
