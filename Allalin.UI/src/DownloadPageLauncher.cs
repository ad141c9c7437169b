namespace Allalin.UI;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>The seam that opens a download page in the browser, so tests observe the launch without starting one.</summary>
public abstract class DownloadPageLauncher
{
    /// <summary>Opens the page in the browser and reports whether the browser accepted it. Never throws for an unopenable page.</summary>
    public abstract Task<bool> OpenAsync(Uri downloadPage, CancellationToken cancellationToken = default);

    /// <summary>Whether the URI is a page a browser should be pointed at, refusing schemes that would run something instead.</summary>
    public static bool IsOpenablePage(Uri? page) =>
        page is not null
            && page.IsAbsoluteUri
            && (page.Scheme == Uri.UriSchemeHttps || page.Scheme == Uri.UriSchemeHttp);
}
