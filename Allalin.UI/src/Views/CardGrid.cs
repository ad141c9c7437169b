using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace Allalin.UI.Views;

/// <summary>
/// A <see cref="UniformGrid"/> of cards that offers its visible children
/// to directional navigation in order, so the arrow keys step from card
/// to card.
/// </summary>
public sealed class CardGrid : UniformGrid, INavigableContainer
{
    /// <summary>
    /// Only visible children are candidates, so hidden cards are skipped and indexes count visible
    /// cards only.
    /// </summary>
    Avalonia.Input.IInputElement? INavigableContainer.GetControl(
        NavigationDirection direction, Avalonia.Input.IInputElement? from, bool wrap)
    {
        var children = Children
            .Where(child => child.IsVisible)
            .ToList();
        if (children.Count == 0)
        {
            return null;
        }
        // -1 when the focus is outside this grid; Next then lands on the first card.
        int current = from is Control fromControl ? children.IndexOf(fromControl) : -1;
        int index = direction switch
        {
            NavigationDirection.First => 0,
            NavigationDirection.Last => children.Count - 1,
            NavigationDirection.Next or NavigationDirection.Right or NavigationDirection.Down
                => current + 1,
            NavigationDirection.Previous or NavigationDirection.Left or NavigationDirection.Up
                => current - 1,
            _ => current,
        };
        if (wrap)
        {
            // With 5 cards, -1 becomes 4 and 5 becomes 0; the added Count keeps the remainder
            // non-negative.
            index = (index + children.Count) % children.Count;
        }
        return index < 0 || index >= children.Count ? null : children[index];
    }
}
