namespace Allalin.UI.ViewModels;

/// <summary>How reachable the machine that owns a shared workspace's data is right now.</summary>
public enum OwnerPresence
{
    /// <summary>Checking the directory. Not chosen because the owner is reachable and not because they're not — only that nobody's asked yet.</summary>
    Checking = 0,
    /// <summary>
    /// Checking is the default, so an unchecked owner is never shown as offline.
    /// </summary>
    Online,
    Offline
}
