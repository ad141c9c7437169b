namespace Allalin.UI;

/// <summary>A command another launch handed to this one over the single-instance channel.</summary>
public sealed class InstanceCommandEventArgs(InstanceCommand command) : EventArgs
{
    public InstanceCommand Command { get; } = command;
}
