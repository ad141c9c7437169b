namespace Allalin.UI.ViewModels;

/// <summary>
/// A visual picker section; ItemsControl exposes a grouped search list through this sequence.
/// The flat menu still uses <see cref="ConnectionPickerEntry"/> and its divider.
/// </summary>
public sealed class ConnectionPickerGroup
{
    /// <summary>Creates the section for one workspace and its matching connections.</summary>
    public ConnectionPickerGroup(string workspaceName, IReadOnlyList<ConnectionPickerEntry> connections)
    {
        // The list is stored as given, not copied; the group relies on the caller having filtered
        // and ordered it already.
        WorkspaceName = workspaceName;
        Connections = connections;
    }

    /// <summary>Section header text.</summary>
    public string WorkspaceName { get; }

    /// <summary>Matching saved connections already in source order.</summary>
    public IReadOnlyList<ConnectionPickerEntry> Connections { get; }

    /// <summary>Returns the workspace name.</summary>
    public override string ToString() => WorkspaceName;
}
