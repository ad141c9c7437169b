namespace Allalin.UI.ViewModels;

/// <summary>One offered answer to a question the Sync tab's first-sync confirmation asks (which file, or
/// which way), and its displayed label.</summary>
/// <remarks>
/// A view model rather than the enumeration on its own, so the label can be rebuilt in the current UI
/// language when it is read, exactly as the values a picker offers are labelled everywhere else. The
/// enumeration value is what travels on to the provider.
/// </remarks>
public sealed class SyncRuleChoice : ViewModelBase
{
    private readonly Func<string> _label;

    public SyncRuleChoice(Enum value, Func<string> label)
    {
        // Both are required. Label calls the function on every read, and Value is what is passed
        // on to the provider.
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(label);

        Value = value;
        _label = label;
    }

    /// <summary>The enumeration value (a <see cref="NewerFileRule"/> or a <see cref="SyncDeletion"/>).</summary>
    public Enum Value { get; }

    /// <summary>
    /// Called on each read rather than cached, so a change of UI language shows the next time the
    /// picker draws.
    /// </summary>
    public string Label => _label();

    public override string ToString() => Label;
}
