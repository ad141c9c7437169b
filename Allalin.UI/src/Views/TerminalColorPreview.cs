using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Allalin.UI.Views;

/// <summary>
/// A small pane drawn in the terminal colours chosen in Settings: the chosen background behind text in
/// the chosen colour, or the theme's own where none is chosen.
/// </summary>
public class TerminalColorPreview : Border
{
    public static readonly StyledProperty<Color?> ChosenBackgroundProperty =
        AvaloniaProperty.Register<TerminalColorPreview, Color?>(nameof(ChosenBackground));

    public static readonly StyledProperty<Color?> ChosenForegroundProperty =
        AvaloniaProperty.Register<TerminalColorPreview, Color?>(nameof(ChosenForeground));

    static TerminalColorPreview()
    {
        ChosenBackgroundProperty.Changed.AddClassHandler<TerminalColorPreview>((preview, _) => preview.Paint());
        ChosenForegroundProperty.Changed.AddClassHandler<TerminalColorPreview>((preview, _) => preview.Paint());
    }

    /// <summary>The terminal background chosen, or <see langword="null"/> for the theme's.</summary>
    public Color? ChosenBackground
    {
        get => GetValue(ChosenBackgroundProperty);
        set => SetValue(ChosenBackgroundProperty, value);
    }

    /// <summary>The terminal text colour chosen, or <see langword="null"/> for the theme's.</summary>
    public Color? ChosenForeground
    {
        get => GetValue(ChosenForegroundProperty);
        set => SetValue(ChosenForegroundProperty, value);
    }

    private void Paint()
    {
        if (ChosenBackground is { } background)
        {
            Background = new SolidColorBrush(background);
        }
        else
        {
            ClearValue(BackgroundProperty);
        }

        if (ChosenForeground is { } foreground)
        {
            TextElement.SetForeground(this, new SolidColorBrush(foreground));
        }
        else
        {
            ClearValue(TextElement.ForegroundProperty);
        }
    }
}
