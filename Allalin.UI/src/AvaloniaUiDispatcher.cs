/*
 * Forwards IUiDispatcher calls to Avalonia's UI-thread dispatcher through one shared instance;
 * PostBehindInput queues at Background priority, which ranks below input.
 */
using Avalonia.Threading;

namespace Allalin.UI;

/// <summary>The <see cref="IUiDispatcher"/> of the running Avalonia application.</summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public static AvaloniaUiDispatcher Instance { get; } = new();

    private AvaloniaUiDispatcher()
    {
    }

    public bool IsOnUiThread => Dispatcher.UIThread.CheckAccess();

    public void Post(Action action) => Dispatcher.UIThread.Post(action);

    public void PostBehindInput(Action action) => Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
}
