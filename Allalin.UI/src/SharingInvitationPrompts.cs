using System.Threading;
using System.Threading.Tasks;

namespace Allalin.UI;

/// <summary>Asks the shell to show its sharing invitations.</summary>
/// <remarks>
/// A shell that can show the panel overrides this; the base shows nothing and reports so.
/// </remarks>
public class SharingInvitationPrompts
{
	/// <summary>Shows the panel and reports whether the user had somewhere to answer it.</summary>
	public virtual Task<bool> ShowInvitationsAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
}
