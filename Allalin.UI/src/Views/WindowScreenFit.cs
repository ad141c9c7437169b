using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Allalin.UI.Views;

/// <summary>
/// <para>
/// Keeps every window inside the screen it happens to be on.
/// </para>
/// <para>
/// A window's layout is measured in device-independent pixels, while its position and its
/// screen's working area are measured in physical pixels. Only once the window knows its
/// screen can the two be compared with the right scaling figure.
/// </para>
/// <para>
/// So the rule: whenever a window is loaded, and whenever its scaling changes, trim its minimum
/// size and size to what its own screen can hold, and slide it so it does not hang off an edge.
/// A window is only ever made smaller, never larger, than it already is.
/// </para>
/// </summary>
public static class WindowScreenFit
{
    /// <summary>
    /// Watches each window as it is loaded. An event route rather than a base class, so that
    /// every <see cref="Window"/> is reached, whatever it derives from.
    /// </summary>
    public static void Install()
    {
        Control.LoadedEvent.AddClassHandler<Window>(static (window, _) => Watch(window));
    }

    /// <summary>The minimum size each window was designed with, so a later fit starts from it rather than from a trimmed one.</summary>
    private static readonly ConditionalWeakTable<Window, StrongBox<Size>> DesignedMinimums = new();

    private static void Watch(Window window)
    {
        // A window that is loaded again keeps its first recorded minimum and its one
        // ScalingChanged handler; it is only fitted anew.
        if (DesignedMinimums.TryGetValue(window, out var designed))
        {
            Fit(window);
            return;
        }
        DesignedMinimums.Add(window, new StrongBox<Size>(new Size(window.MinWidth, window.MinHeight)));

        // Re-place the window when its monitor's scale changes.
        window.ScalingChanged += (_, _) => Fit(window);
        Fit(window);
    }

    /// <summary>Shrinks a window, and moves it, so it fits the monitor it is on.</summary>
    internal static void Fit(Window window)
    {
        // Maximised, minimised and full-screen windows are sized by the system, so only a normal
        // window is fitted.
        if (window.WindowState != WindowState.Normal || window.Screens is not { } screens)
        {
            return;
        }
        if ((screens.ScreenFromWindow(window) ?? screens.Primary) is not { } screen)
        {
            return;
        }
        // A zero or negative scaling would break the division in RoomFor, so 1 is taken instead.
        var scaling = screen.Scaling > 0 ? screen.Scaling : 1;

        // Work in device-independent pixels, as the client size is: the window border is not
        // counted in the client size, so it is taken off the room the working area leaves.
        var size = window.ClientSize;
        var frame = window.FrameSize ?? size;
        // Chrome is clamped at zero so a frame reported smaller than the client area never widens
        // the room.
        var chrome = new Size(Math.Max(0, frame.Width - size.Width), Math.Max(0, frame.Height - size.Height));
        var room = RoomFor(screen.WorkingArea, scaling, chrome);
        if (room.Width <= 0 || room.Height <= 0)
        {
            return; // Nothing to fit in -- leave the window as it is.
        }

        // A window fitted before Watch has stored it falls back to its current minimum, which may
        // already have been trimmed.
        var designed = DesignedMinimums.TryGetValue(window, out var box)
            ? box.Value
            : new Size(window.MinWidth, window.MinHeight);
        window.MinWidth = Math.Min(designed.Width, room.Width);
        window.MinHeight = Math.Min(designed.Height, room.Height);

        var target = new Size(Math.Min(size.Width, room.Width), Math.Min(size.Height, room.Height));
        // A window sized to its content in this direction is left to its content; only its minimum
        // is trimmed.
        if (target.Width < size.Width && !window.SizeToContent.HasFlag(SizeToContent.Width))
        {
            window.Width = target.Width;
        }
        if (target.Height < size.Height && !window.SizeToContent.HasFlag(SizeToContent.Height))
        {
            window.Height = target.Height;
        }

        var before = new PixelRect(window.Position, PixelSize.FromSize(frame, scaling));
        // The fitted frame is the trimmed client size plus the same chrome, scaled back to
        // physical pixels, so the move is planned for the size just set rather than the size
        // before it.
        var after = PixelSize.FromSize(target + new Size(chrome.Width, chrome.Height), scaling);
        var position = Place(before, after, screen.WorkingArea);
        if (position != window.Position)
        {
            window.Position = position;
        }
    }

    /// <summary>How much room a screen of <paramref name="workingArea"/> leaves a window with this chrome.</summary>
    internal static Size RoomFor(PixelRect workingArea, double scaling, Size chrome)
    {
        // For example, a 2560-wide working area at scaling 2 with 16 of chrome leaves 1264
        // device-independent pixels.
        return new Size(workingArea.Width / scaling - chrome.Width, workingArea.Height / scaling - chrome.Height);
    }

    /// <summary>Where to put a <paramref name="before"/>-sized window to suit an <paramref name="after"/>-sized one.</summary>
    /// <remarks>
    /// Keeps the same CENTRE -- so a window the user has placed where they want it stays put
    /// while its size grows or shrinks underneath it -- and then slides it in until it is
    /// within the working area.
    /// </remarks>
    internal static PixelPoint Place(PixelRect before, PixelSize after, PixelRect workingArea)
    {
        // Half the change in width goes to each side: a 1000-pixel-wide frame at X 100 trimmed to
        // 800 moves to X 200, keeping its centre at 600.
        var x = before.X + (before.Width - after.Width) / 2;
        var y = before.Y + (before.Height - after.Height) / 2;
        return new PixelPoint(
            Math.Clamp(x, workingArea.X, Math.Max(workingArea.X, workingArea.Right - after.Width)),
            Math.Clamp(y, workingArea.Y, Math.Max(workingArea.Y, workingArea.Bottom - after.Height)));
    }
}
