namespace Allalin.UI;

/// <summary>What the <see cref="OnboardingPrompts">onboarding conversation</see> chose to create, or nothing.</summary>
/// <param name="WasShown">
/// Whether the conversation was shown at all. <see langword="false"/>, with both identifiers
/// <see langword="null"/>, when it was not needed or could not be shown.
/// </param>
/// <param name="WorkspaceId">The created workspace, or <see langword="null"/>.</param>
/// <param name="ConnectionId">The created connection, or <see langword="null"/>.</param>
public sealed record OnboardingResult(bool WasShown, Guid? WorkspaceId, Guid? ConnectionId)
{
    /// <summary>Onboarding was not needed — first run already happened, nothing to offer. Safe to share; carries no mutable identifiers.</summary>
    public static OnboardingResult NotNeeded { get; } = new(WasShown: false, WorkspaceId: null, ConnectionId: null);

    /// <summary>
    /// Onboarding ended without showing anything. Same values as
    /// <see cref="NotNeeded"/>, but a different cause: the question was not settled, so a later
    /// start can still show it. Carries no mutable identifiers, so safe to share.
    /// </summary>
    public static OnboardingResult NotShown { get; } = new(WasShown: false, WorkspaceId: null, ConnectionId: null);

    /// <summary>
    /// Whether the person now has something real to look at instead of an empty screen with
    /// nowhere to start — a created workspace or a created connection.
    /// <see langword="false"/> when the conversation was never shown, or was finished in a way
    /// that created neither.
    /// </summary>
    public bool ChangedAnything => WasShown && (WorkspaceId is not null || ConnectionId is not null);
}
