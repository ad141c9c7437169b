namespace Allalin.Core;

/// <summary>
/// A failure as <see cref="ReachabilityAssessor"/> sees it: what went wrong, how far it reaches, and
/// whether this computer was online at the time.
/// </summary>
public sealed record ReachabilityDiagnosis(ErrorReason Reason, FailureScope Scope, ConnectivityState Connectivity);
