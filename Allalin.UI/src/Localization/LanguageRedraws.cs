namespace Allalin.UI.Localization;

/// <summary>The screens that look at Allalin's current language again when it changes.</summary>
/// <remarks>
/// A screen registers itself when it starts watching the language and deregisters
/// when it stops. Every live screen has <see cref="ILanguageFollower.RedrawForLanguage"/>
/// called, on the <see cref="Localized.Changed"/> thread, each time the language changes.
/// </remarks>
public static class LanguageRedraws
{
    private static readonly object Sync = new();
    private static readonly List<WeakReference<ILanguageFollower>> Followers = [];

    /// <summary>
    /// The static constructor runs on first use of this type, so a language change before any
    /// Follow call has no followers to redraw anyway.
    /// </summary>
    static LanguageRedraws()
    {
        // Subscribed once, for the process's whole life, and never unsubscribed.
        Localized.Changed += (_, _) => Redraw();
    }

    /// <summary>
    /// Registers <paramref name="follower"/> to be asked to redraw each time the
    /// language changes - until <see cref="StopFollowing"/> or until it is collected.
    /// </summary>
    /// <remarks>The reference is weak: this type never keeps a screen alive on its own.</remarks>
    /// <exception cref="ArgumentNullException"><paramref name="follower"/> is null.</exception>
    public static void Follow(ILanguageFollower follower)
    {
        ArgumentNullException.ThrowIfNull(follower);
        lock (Sync)
        {
            // Pruning first keeps dead references from piling up when screens are created and
            // collected without calling StopFollowing.
            Prune();
            foreach (var weak in Followers)
            {
                // Registering the same screen twice is a no-op, so each screen is redrawn once per
                // change.
                if (weak.TryGetTarget(out var existing) && existing == follower)
                {
                    return;
                }
            }

            Followers.Add(new WeakReference<ILanguageFollower>(follower));
        }
    }

    /// <summary>Deregisters <paramref name="follower"/>; a follower that is not registered is a no-op.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="follower"/> is null.</exception>
    public static void StopFollowing(ILanguageFollower follower)
    {
        ArgumentNullException.ThrowIfNull(follower);
        lock (Sync)
        {
            // Also drops collected entries in the same pass.
            Followers.RemoveAll(weak => !weak.TryGetTarget(out var existing) || existing == follower);
        }
    }

    /// <summary>The number of followers currently registered.</summary>
    internal static int FollowerCount
    {
        get
        {
            lock (Sync)
            {
                Prune();
                return Followers.Count;
            }
        }
    }

    /// <summary>
    /// Runs on whatever thread raised Localized.Changed; a follower that needs the UI thread must
    /// get there itself.
    /// </summary>
    private static void Redraw()
    {
        // Taken as a snapshot, then redrawn outside the lock: a redraw is UI work
        // and may itself add or remove followers.
        List<ILanguageFollower> followers = [];
        lock (Sync)
        {
            Prune();
            foreach (var weak in Followers)
            {
                if (weak.TryGetTarget(out var follower))
                {
                    followers.Add(follower);
                }
            }
        }

        foreach (var follower in followers)
        {
            // A follower that throws stops the rest of this loop and the exception reaches the
            // caller of Speak.
            follower.RedrawForLanguage();
        }
    }

    // Called with Sync held.
    private static void Prune() =>
        Followers.RemoveAll(weak => !weak.TryGetTarget(out _));
}
