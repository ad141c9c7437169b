namespace Allalin.UI;

/// <summary>
/// The words one text prompt is asked with - what it is called, the question it poses,
/// the label of the button that takes an answer, and an answer to start from.
/// </summary>
/// <remarks>
/// A record of values only. Nothing here reaches a window: a prompt renders these and
/// calls <see cref="Validate"/> as the person types, so the criterion lives where the
/// person is being asked rather than being applied on the way out.
/// </remarks>
public sealed record FileActionPromptRequest(
    string Title,
    string Prompt,
    string AcceptButtonText,
    string InitialValue)
{
    /// <summary>
    /// The answer a prompt starts with, so that renaming a file offers the name it has
    /// rather than an empty box; empty when the prompt has nothing to offer.
    /// </summary>
    public string InitialValue { get; init; } = InitialValue;

    /// <summary>
    /// Why the text standing in the prompt cannot be used, or <see langword="null"/> when
    /// it can, so the prompt refuses to accept a value the application cannot use.
    /// </summary>
    /// <remarks>
    /// Nothing is checked when this is left empty: the person is trusted with a free-form
    /// answer.
    /// </remarks>
    public Func<string, string?>? Validate { get; init; }
}
