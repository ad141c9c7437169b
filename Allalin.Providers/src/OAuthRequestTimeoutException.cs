using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// A request stopped because what was being waited for stopped coming.
/// </summary>
/// <remarks>
/// A <see cref="TimeoutException"/> rather than an <see cref="IOException"/>, so
/// a caller can tell a stalled service from a dropped connection. Names the
/// window in whole seconds, with the unit, so "30 seconds" cannot be misread
/// once it leaves this assembly.
/// </remarks>
public sealed class OAuthRequestTimeoutException(TimeSpan timeout, bool bodyStalled, Exception? innerException = null)
    : TimeoutException(bodyStalled
        ? $"The connection stalled: no data arrived for {Seconds(timeout)} seconds."
        : $"The service did not answer within {Seconds(timeout)} seconds.", innerException)
{
    /// <summary>
    /// The window that ran out.
    /// </summary>
    public TimeSpan Timeout { get; } = timeout;

    /// <summary>
    /// Whether the answer had <em>started</em> when the wait gave up on it.
    /// Distinguishes "nobody answered" from "something answered and then went
    /// quiet", which a caller may report differently without re-deriving it from
    /// the message text.
    /// </summary>
    public bool BodyStalled { get; } = bodyStalled;

    // Ceiling rather than truncation or rounding: a sub-second window still
    // prints as 1, never as the "0 seconds" that reads as "do not wait at all".
    internal static string Seconds(TimeSpan timeout) =>
        Math.Max(1, (int)Math.Ceiling(timeout.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
}
