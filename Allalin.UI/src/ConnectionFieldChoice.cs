namespace Allalin.UI;

public sealed class ConnectionFieldChoice
{
    public ConnectionFieldChoice(string value, string label)
    {
        System.ArgumentNullException.ThrowIfNull(value);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(label);

        Value = value;
        Label = label.Trim();
    }

    /// <summary>
    /// May be the empty string, which is how a choice spells "let the provider decide" for the one that exists for S3.
    /// </summary>
    public string Value { get; }

    public string Label { get; }

    /// <summary>
    /// Whether picking this choice takes the key this field fills out of the connection's settings entirely, rather than
    /// writing a value the provider reads as its own default.
    /// </summary>
    public bool OmitsTheKey => Value.Length == 0;

    public override string ToString() => Label;
}
