namespace Allalin.UI;

/// <summary>
/// One choice Allalin offers: what the user sees, the stable identifier a settings
/// file stores instead of a serialized value (see
/// <see cref="AppearanceCatalog.FindStored{T}"/> and
/// <see cref="AppearanceCatalog.StoredValueFor{T}"/>), the scale the look applies
/// for it, and the colour it recolours the accent with when there is one.
/// </summary>
public sealed record AppearanceOption
{
    /// <summary>
    /// This keeps a delegate rather than a string so each read of Label follows the current
    /// language.
    /// </summary>
    private readonly Func<string> _label;

    public AppearanceOption(Enum value, string storedValue, Func<string> label, double scale = 1,
        Avalonia.Media.Color? color = null)
    {
        // Value, the stored string and the label source are all required; a blank stored string
        // could never be read back by FindStored.
        ArgumentNullException.ThrowIfNull(value);
        ArgumentException.ThrowIfNullOrWhiteSpace(storedValue);
        ArgumentNullException.ThrowIfNull(label);
        // Zero is rejected because it is default(T): a zeroed field would otherwise silently match
        // an offer. An undefined number, such as (AppearanceFont)42, is rejected as well.
        if (Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) == 0 || !Enum.IsDefined(value.GetType(), value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(value), value, "An option needs an identity of its own.");
        }
        // Text is never drawn smaller than the type scale; a finite scale of at least
        // 1 keeps the whole type scale's invariants.
        if (!double.IsFinite(scale) || scale < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(scale), scale, "Text is never drawn smaller than the type scale.");
        }
        // Assignment happens only after every check passes, so a constructed option always
        // satisfies these rules.
        Value = value;
        StoredValue = storedValue;
        _label = label;
        Scale = scale;
        Color = color;
    }

    /// <summary>The enum value this option stands for.</summary>
    public Enum Value { get; }

    /// <summary>The identifier a settings file stores; never the enum name itself,
    /// so a renamed enum value doesn't invalidate stored choices.</summary>
    public string StoredValue { get; }

    /// <summary>Resolved on every read so a language change shows up without a new
    /// instance.</summary>
    public string Label => _label();

    /// <summary>The factor the text sizes are multiplied by for this choice (1 for
    /// the type scale's own sizes).</summary>
    public double Scale { get; }

    /// <summary>The colour recolouring the accent resources for this choice, or
    /// <c>null</c> for every choice that carries no colour.</summary>
    public Avalonia.Media.Color? Color { get; }
}
