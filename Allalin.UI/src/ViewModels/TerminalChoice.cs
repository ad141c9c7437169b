using System;

namespace Allalin.UI.ViewModels;

/// <summary>One fixed choice for <c>Settings → Terminal</c>'s pickers - a value the user can pick and a
/// function producing the label it shows in the combo box.</summary>
/// <remarks>
/// The label is computed on every read rather than stored as a string fixed when the collection is
/// built, so a choice already offered re-reads its label the next time the combo box draws it.
/// </remarks>
public sealed class TerminalChoice : ViewModelBase
{
    /// <summary>
    /// <paramref name="value"/> is any object the consumer checks where it is read, rather than a string
    /// or enum type parameter - the pickers these model do not share a value type.
    /// </summary>
    public TerminalChoice(object value, Func<string> label)
    {
        // Value is not checked. Whatever the consumer stores is handed back as is, and the
        // consumer casts it.
        ArgumentNullException.ThrowIfNull(label);
        Value = value;
        _label = label;
    }

    public object Value { get; }
    /// <summary>
    /// Called on every read, so a label depending on the UI language follows it without rebuilding
    /// the list.
    /// </summary>
    public string Label => _label();

    public override string ToString() => Label;

    private readonly Func<string> _label;
}
