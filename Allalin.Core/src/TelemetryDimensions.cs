namespace Allalin.Core;

/// <summary>
/// The closed vocabulary attached to an event that isn't a feature use, a timing, or a crash in
/// and of itself - <i>why</i> an operation failed, say, or <i>where in its lifecycle</i> it did - without
/// every such event needing its own ad hoc parameter.
///
/// Every field is optional and the default constructs <see cref="IsEmpty"/> = <see langword="true"/>: most
/// events need none of this, and a dedicated kind (<see cref="TelemetryEvent.FeatureUsed"/>,
/// <see cref="TelemetryEvent.Measured"/>)/<see cref="TelemetryEvent.Crashed"/> factory already covers the
/// rest.
/// </summary>
public readonly record struct TelemetryDimensions(
    ProviderType? ProviderType = null,
    ErrorReason? ErrorReason = null,
    FailureScope? FailureScope = null)
{
    /// <summary>
    /// The default struct has all three fields null, so default(TelemetryDimensions) is empty.
    /// </summary>
    public bool IsEmpty => ProviderType is null && ErrorReason is null && FailureScope is null;

    public override string ToString()
    {
        return IsEmpty
            ? "TelemetryDimensions { none }"
            : $"TelemetryDimensions {{ ProviderType = {Describe(ProviderType)}, " +
                $"ErrorReason = {Describe(ErrorReason)}, FailureScope = {Describe(FailureScope)} }}";
    }

    /// <summary>
    /// "-" marks a field that is not set, to tell it apart from a value that is.
    /// </summary>
    private static string Describe<T>(T? value) where T : struct => value is { } present ? present.ToString() ?? "?" : "-";
}
