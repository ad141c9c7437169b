using Allalin.Core;

namespace Allalin.Data;

/// <summary>The snippets a user keeps, with the packages that hold them, loaded together so listing them needs one round trip.</summary>
public sealed record SnippetCatalog(IReadOnlyList<Snippet> Snippets, IReadOnlyList<SnippetPackage> Packages);
