using System;

namespace Allalin.UI.ViewModels;

/// <summary>
/// A value and its display text in one source-neutral place, so every
/// choice carries its own label.
/// </summary>
public abstract class ActivityChoice : ViewModelBase
{
    /// <summary>
    /// The label is kept as a function and called on each read, so it follows a language change
    /// without rebuilding the choice.
    /// </summary>
    private readonly Func<string> _label;

    protected ActivityChoice(Func<string> label)
    {
        // A null label would only fail later, when Label is first read; checking here makes it
        // fail when the choice is built.
        ArgumentNullException.ThrowIfNull(label);

        _label = label;
    }

    /// <summary>Text shown for the value.</summary>
    public string Label => _label.Invoke();

    /// <summary>The label, so every consumer displays the same text.</summary>
    public override string ToString() => Label;
}

/// <inheritdoc />
/// <typeparam name="T">Type of the wrapped value.</typeparam>
public sealed class ActivityChoice<T> : ActivityChoice
{
    /// <summary>
    /// The value is stored as given; a null value is allowed where T permits it.
    /// </summary>
    public ActivityChoice(Func<string> label, T value)
        : base(label) => Value = value;

    /// <summary>The wrapped value.</summary>
    public T Value { get; }
}
