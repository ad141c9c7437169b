namespace Allalin.Data;

/// <summary>A workspace with how many connections it groups.</summary>
public sealed record WorkspaceSummary(Guid Id, string Name, int ConnectionCount);
