namespace Allalin.UI.ViewModels;

/// <summary>
///     The four things the first-run assistant asks for, in order. Modelled on <see cref="AddConnectionStep" /> so the
///     view
///     binds each step's presence the same way — one control per step, visible only on its own.
/// </summary>
public enum OnboardingStep
{
    /// <summary>
    /// Starts at one; steps are taken in the listed order, ending at Done.
    /// </summary>
    Welcome = 1,

    /// <summary>Name the first workspace. Its primary button is disabled until the name isn't blank.</summary>
    Workspace,

    /// <summary>Optional — connecting the first service can be skipped and done later from the interface.</summary>
    Connection,

    /// <summary>Summary, and the only step whose primary action brings the main window back.</summary>
    Done
}
