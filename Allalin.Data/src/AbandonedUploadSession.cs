namespace Allalin.Data;

/// <summary>
/// A session that survived a crash, found at the next startup for reconciliation: the Transfer,
/// the connection its queued row names, and the persisted session state.
/// </summary>
/// <param name="TransferId">The Transfer the session belongs to.</param>
/// <param name="ConnectionId">The queued row's connection ID — already parsed, so callers never re-validate it.</param>
/// <param name="State">The session's persisted <see cref="UploadSessionState"/> value.</param>
public sealed record AbandonedUploadSession(Guid TransferId, Guid ConnectionId, string State);
