namespace Allalin.UI;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Allalin.Core;

/// <summary>
/// Signs the app in to the provider behind a Connection, on demand, the first
/// time an operation needs it.
/// </summary>
/// <remarks>
/// <para>
/// Kept out of <see cref="ConnectionTest"/>: proving a Connection isn't the same job
/// as signing in.
/// </para>
/// <para>
/// An implementation owns getting a <i>fresh</i> access token back however
/// the provider expects, and hands the caller back non-blank access tokens to
/// stamp onto the Connection's provider section.
/// </para>
/// </remarks>
public abstract class ConnectionSignIn
{
    /// <summary>
    /// Whether this implementation has anything to say about
    /// <paramref name="providerType"/>.
    /// </summary>
    public abstract bool SignsIn(ProviderType providerType);

    /// <summary>
    /// Gets a current access token for <paramref name="providerType"/>'s
    /// account. The operator may be shown a sign-in page, so a caller is
    /// expected to run this off the UI thread.
    /// </summary>
    /// <param name="providerType">The provider to sign in to - the one the
    /// editor's selection names, not the stored Connection's, so this can run
    /// before the change is persisted.</param>
    /// <param name="formValues">Every value currently in the editor's form,
    /// keyed by field key.</param>
    /// <param name="cancellationToken">Stops the wait for the operator.</param>
    public abstract Task<ConnectionSignInResult> SignInAsync(
        ProviderType providerType,
        IReadOnlyDictionary<string, string> formValues,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether this implementation signs <paramref name="providerType"/> in from
    /// the app's own sign-in client.
    /// </summary>
    public virtual bool HasBuiltInClient(ProviderType providerType) => false;
}

/// <summary>
/// The outcome of trying to sign in.
/// </summary>
/// <remarks>
/// <para>
/// A sign-in that did not complete is reported through
/// <see cref="NotSignedIn"/> rather than thrown, because that is a verdict
/// about this particular attempt, not a failure of the call.
/// </para>
/// </remarks>
public sealed class ConnectionSignInResult
{
    // The tokens themselves only ever leave through TakeTokens, so nothing in
    // this class renders or logs them.
    private readonly Dictionary<string, string>? _tokens;

    /// <summary>
    /// Every result is built by SignedIn or NotSignedIn, so exactly one of the tokens and the
    /// message is non-null.
    /// </summary>
    private ConnectionSignInResult(Dictionary<string, string>? tokens, string? message)
    {
        _tokens = tokens;
        Message = message;
    }

    /// <summary>Whether the sign-in produced tokens. When this is
    /// <see langword="false"/>, <see cref="Message"/> says why.</summary>
    public bool IsSignedIn => _tokens is not null;

    /// <summary>What to tell the operator when <see cref="IsSignedIn"/> is
    /// <see langword="false"/>, and <see langword="null"/> when it is
    /// <see langword="true"/>.</summary>
    public string? Message { get; }

    /// <summary>The keys a successful sign-in carries, without the values,
    /// which never leave this type except through <see cref="TakeTokens"/>.</summary>
    public IReadOnlyCollection<string> Keys => (IReadOnlyCollection<string>?)_tokens?.Keys ?? [];

    /// <summary>A sign-in that got a token back.</summary>
    /// <param name="tokens">Non-blank access tokens, keyed by the
    /// <see cref="ConnectionProviderSection"/> key they go back under.</param>
    public static ConnectionSignInResult SignedIn(IReadOnlyDictionary<string, string> tokens)
    {
        // A successful result must carry tokens, because IsSignedIn is derived from the token
        // dictionary being non-null; an empty dictionary would report success with nothing to
        // stamp back.
        ArgumentNullException.ThrowIfNull(tokens);
        if (tokens.Count is 0)
        {
            throw new ArgumentException("A sign-in that succeeded must hand back at least one token.", nameof(tokens));
        }

        // The tokens are copied with ordinal keys, so later changes to the caller's dictionary
        // never reach this result, and key lookups are case-sensitive.
        return new ConnectionSignInResult(
            new Dictionary<string, string>(tokens, StringComparer.Ordinal),
            message: null);
    }

    /// <summary>A sign-in that did not complete, and what to show the operator
    /// instead.</summary>
    public static ConnectionSignInResult NotSignedIn(string message)
    {
        // A failed sign-in always carries a message, which keeps the rule that Message is non-null
        // exactly when IsSignedIn is false.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // A null token dictionary is what marks this result as not signed in.
        return new ConnectionSignInResult(null, message);
    }

    /// <summary>
    /// Takes a copy of the tokens of a <see cref="SignedIn"/> result.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when
    /// <see cref="IsSignedIn"/> is <see langword="false"/>.</exception>
    public IReadOnlyDictionary<string, string> TakeTokens()
        => _tokens is not null
            ? new Dictionary<string, string>(_tokens, StringComparer.Ordinal)
            : throw new InvalidOperationException("A sign-in that did not succeed has no tokens to hand over.");

    /// <summary>How the outcome reads in a log line: the token keys, never
    /// the token values.</summary>
    public override string ToString()
        => IsSignedIn ? $"Signed in ({string.Join(", ", Keys)})" : $"Not signed in: {Message}";
}
