using Avalonia.Controls;
using Avalonia.Interactivity;
using Allalin.UI.Localization;

namespace Allalin.UI.Views;

/// <summary>
/// A small modal with one line of input plus Cancel / OK. The caller describes what it needs
/// (<see cref="FileActionPromptRequest"/>) and acts on the value the dialog closes with.
///
/// The request hands over the validation rule; the dialog runs it on accept against the trimmed
/// input. While a problem is reported the dialog stays open and the input box gets the focus
/// back, and any edit to the box clears the reported problem.
/// </summary>
public partial class TextPromptDialog : Window
{
    private Func<string, string?>? _validate;

    public TextPromptDialog()
    {
        InitializeComponent();

        // The XAML labels are replaced by localized text here; For then overrides the accept label
        // with the request's verb.
        CancelButton.Content = CancelLabel;
        AcceptButton.Content = AcceptLabel;
    }

    /// <summary>Label of the dismissing button.</summary>
    public static string CancelLabel => Localized.Of("Cancel");

    /// <summary>Label of the confirming button; a request replaces it with its own verb.</summary>
    public static string AcceptLabel => Localized.Of("OK");

    /// <summary>Builds the dialog for one request; dialogs are one-shot, so build per use.</summary>
    public static TextPromptDialog For(FileActionPromptRequest request)
    {
        var dialog = new TextPromptDialog { Title = request.Title };
        dialog.PromptText.Text = request.Prompt;
        dialog.AcceptButton.Content = request.AcceptButtonText;
        dialog.ValueBox.Text = request.InitialValue;
        dialog._validate = request.Validate;

        // Any edit hides the reported problem, so a stale message never sits beside text it no
        // longer describes; setting Text above runs before this handler is attached, so it raises
        // nothing here.
        dialog.ValueBox.TextChanged += (_, _) => dialog.ShowProblem(null);

        // Selected and focused on open, so the suggestion is one keystroke from being replaced.
        dialog.Opened += (_, _) =>
        {
            dialog.ValueBox.SelectAll();
            dialog.ValueBox.Focus();
        };

        return dialog;
    }

    /// <summary>
    /// The problem currently shown to the user, or <c>null</c> while none is shown.
    /// </summary>
    internal string? ProblemShown => ValidationText.IsVisible ? ValidationText.Text : null;

    private void OnAccept(object? sender, RoutedEventArgs args)
    {
        // Trimmed so the caller never sees surrounding whitespace.
        var value = ValueBox.Text?.Trim() ?? string.Empty;

        // The rule sees the trimmed value, so it judges exactly what the caller would receive; a
        // null rule accepts anything.
        var problem = _validate?.Invoke(value);
        if (problem is not null)
        {
            // Keep the dialog open with the problem shown, and hand the focus back to the box.
            ShowProblem(problem);
            ValueBox.Focus();
            return;
        }

        // An empty input closes the dialog with no value, the same as cancelling.
        Close(value.Length == 0 ? null : value);
    }

    /// <summary>
    /// A null problem both clears the message and hides it, so ProblemShown reads null again.
    /// </summary>
    private void ShowProblem(string? problem)
    {
        ValidationText.Text = problem;
        ValidationText.IsVisible = problem is not null;
    }

    /// <summary>
    /// Closing with null is the same result an empty accept produces, so callers need only one
    /// check.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs args) => Close(null);
}
