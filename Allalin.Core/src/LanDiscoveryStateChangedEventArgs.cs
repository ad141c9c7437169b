/*
 * Carries a discovery state and an optional exception to event handlers; both are fixed at
 * construction.
 */
using System;

namespace Allalin.Core;

public sealed class LanDiscoveryStateChangedEventArgs : EventArgs
{
    public LanDiscoveryStateChangedEventArgs(LanDiscoveryState state, Exception? error)
    {
        State = state;
        Error = error;
    }

    public LanDiscoveryState State { get; }

    public Exception? Error { get; }
}
