using Allalin.UI;

namespace Allalin.Tests.UI;

/// <summary>
/// Runs posted work at once, on the caller's thread, one piece at a time as the interface thread would:
/// transfers report from several threads, and the view models they update belong to that one thread.
/// </summary>
internal sealed class InlineDispatcher : IUiDispatcher
{
    private readonly Lock _uiThread = new();

    public bool IsOnUiThread => _uiThread.IsHeldByCurrentThread;

    public void Post(Action action)
    {
        lock (_uiThread)
        {
            action();
        }
    }
}
