using System.Threading;
using System.Threading.Tasks;

namespace Allalin.UI;

/// <summary>
/// The activity log surfacing flow. The window shows it; tests use a recording fake, so
/// the dialog, the retention choice, and the window-close retention check are asserted without showing
/// anything — the same split as the settings and connection prompts.
/// </summary>
public abstract class ActivityPrompts
{
    /// <summary>Shows the activity log window if it is not already showing, and brings it to the front.</summary>
    public abstract Task ShowActivityAsync(CancellationToken cancellationToken = default);
}
