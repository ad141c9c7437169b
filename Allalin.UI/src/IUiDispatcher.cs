using System;

namespace Allalin.UI;

/// <summary>Runs work on the UI thread.</summary>
public interface IUiDispatcher
{
    /// <summary>
    /// Lets callers run work directly when already on the UI thread instead of posting it.
    /// </summary>
    bool IsOnUiThread { get; }
    void Post(Action action);

    /// <summary>Posts work that waits behind input, such as a redraw that many changes can ask for at once.</summary>
    void PostBehindInput(Action action) => Post(action);
}
