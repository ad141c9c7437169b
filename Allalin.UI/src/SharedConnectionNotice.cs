namespace Allalin.UI;

/// <summary>A notice about a shared connection, and whether it offers a review.</summary>
public sealed record SharedConnectionNotice(string Title, string Message, bool OffersReview);
