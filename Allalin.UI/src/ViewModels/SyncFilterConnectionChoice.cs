namespace Allalin.UI.ViewModels;

/// <summary>One offered connection for the Automatic sync filter to point at: whose files those choices
/// govern. The Id is what travels on to the store; the label is what the picker shows.</summary>
public sealed class SyncFilterConnectionChoice : ViewModelBase
{
    public SyncFilterConnectionChoice(Guid id, string label, string? workspaceName)
    {
        Id = id;
        // With a null workspace the label stays bare. Otherwise a connection "Docs" in workspace
        // "Team" reads "Docs (Team)".
        Label = workspaceName is null
            ? label
            : $"{label} ({workspaceName})";
    }

    public Guid Id { get; }

    /// <summary>The connection's name, and its workspace's when it lives in one: the same disambiguation
    /// <see cref="PipelineRunChoice"/> uses, because two connections can share a display name.</summary>
    public string Label { get; }

    /// <summary>
    /// Returning the label lets a picker with no item template still show the disambiguated name.
    /// </summary>
    public override string ToString() => Label;
}
