using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Allalin.UI.Views;

/// <summary>
/// Keyboard behaviour shared by Allalin's modal dialogs: focus always lands on a control meant to be
/// typed into, Escape closes the dialog, and closing hands focus back to what had it before.
/// </summary>
public static class DialogKeyboard
{
    /// <summary>
    /// Focuses the target control once the dialog has opened, and again after the loaded pass so that
    /// controls created late still receive focus.
    /// </summary>
    public static void FocusWhenOpened(Window window, Func<Control?> target)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(target);

        window.Opened += delegate
        {
            // Focus at once so typing can start immediately; the Loaded-priority retry below
            // covers targets that do not exist yet.
            FocusNow(target());
            // List containers may only exist after the first layout pass.
            Dispatcher.UIThread.Post(() => FocusNow(target()), DispatcherPriority.Loaded);
        };
    }

    /// <summary>Escape closes a dialog from anywhere inside it unless a child already consumed the key.</summary>
    public static void CloseOnEscape(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        window.AddHandler(InputElement.KeyDownEvent, delegate(object? _, KeyEventArgs args)
        {
            // Modified Escape (Shift+Escape and the like) is left for other handlers, as is any
            // Escape a child such as an open drop-down already handled.
            if (args.Handled || args.Key != Key.Escape || args.KeyModifiers != KeyModifiers.None)
            {
                return;
            }
            // Marking the key handled stops it bubbling further, to the owner window for instance.
            args.Handled = true;
            window.Close();
        }, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Opens <paramref name="dialog"/> modally over <paramref name="owner"/> and returns its result.
    /// After the dialog closes, focus returns to the owner's previously focused element when that element
    /// is still eligible (a column header, for instance, so the next arrow key continues from there).
    /// </summary>
    public static Task<TResult?> ShowModalAsync<TResult>(this Window dialog, Window owner)
    {
        return RestoringFocus(owner, () => dialog.ShowDialog<TResult?>(owner));
    }

    /// <inheritdoc cref="ShowModalAsync{TResult}(Window, Window)"/>
    public static Task ShowModalAsync(this Window dialog, Window owner)
    {
        return RestoringFocus(owner, async delegate
        {
            await dialog.ShowDialog(owner);
            return true;
        });
    }

    /// <summary>
    /// Picks the item container of a <see cref="ListBox"/> or <see cref="TreeView"/> to focus:
    /// <paramref name="preferred"/>'s when it is present, otherwise the first.
    /// </summary>
    public static Control? FirstItemOf(ItemsControl list, object? preferred)
    {
        ArgumentNullException.ThrowIfNull(list);

        if (preferred is not null && list.ContainerFromItem(preferred) is { } container)
        {
            return container;
        }
        // Containers may not be realised by index under virtualisation, so fall back to any
        // ListBoxItem already in the visual tree.
        return list.ContainerFromIndex(0) ?? list.GetVisualDescendants().OfType<ListBoxItem>().FirstOrDefault();
    }

    private static async Task<TResult?> RestoringFocus<TResult>(Window owner, Func<Task<TResult?>> show)
    {
        ArgumentNullException.ThrowIfNull(owner);

        // Captured before the dialog opens; once it is shown, the owner's focused element can no
        // longer be read reliably.
        var previous = owner.FocusManager?.GetFocusedElement() as InputElement;
        try
        {
            return await show();
        }
        finally
        {
            // The element may have been hidden, disabled or moved to another window while the
            // dialog was open; focusing it then would send focus somewhere unexpected.
            if (previous is not null
                && previous.IsEffectivelyVisible
                && previous.IsEffectivelyEnabled
                && ReferenceEquals(TopLevel.GetTopLevel(previous), owner))
            {
                // Tab navigation gives the restored element a visible focus indicator, as keyboard
                // users expect.
                previous.Focus(NavigationMethod.Tab);
            }
        }
    }

    private static void FocusNow(Control? target)
    {
        // Focusing a hidden, disabled or non-focusable control would leave focus nowhere useful,
        // so such targets are skipped.
        if (target is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true, Focusable: true })
        {
            target.Focus(NavigationMethod.Tab);
        }
    }
}
