using System.Diagnostics;

namespace Allalin.UI;

/// <summary>
/// Opens an address in whatever the computer's default web browser is, with the address passed as data
/// rather than composed into a command line: never through a shell this app assembles from untrusted text.
/// </summary>
/// <remarks>
/// Only an absolute https address is ever opened. This code never opens what is behind the address
/// itself: the user's browser does, with its own indicators.
/// </remarks>
public static class SystemBrowser
{
    /// <summary>
    /// Opens <paramref name="address"/> in the computer's default web browser.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="address"/> is not an absolute <c>https</c> address.</exception>
    /// <exception cref="SystemBrowserException">No browser could be started to hand the address to.</exception>
    public static Task OpenAsync(Uri address, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(address);
        cancellationToken.ThrowIfCancellationRequested();
        // Compared with != on the scheme; Uri normalises the scheme to lower case, so HTTPS is
        // accepted as well. A relative address is refused before Scheme is read.
        if (!address.IsAbsoluteUri || address.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Only an https address is opened in the browser.", nameof(address));

        ProcessStartInfo startInfo = StartInfoFor(address);
        try
        {
            // Process.Start can return null when the shell reuses an existing browser process;
            // using accepts null, so that still counts as opened.
            using var process = Process.Start(startInfo);
            // What matters is that a browser was handed the address; what it shows the user is not this
            // code's business, and waiting on it would only say how long they spent reading.
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these two exception types are wrapped; any other one is passed to the caller
            // unchanged.
            throw new SystemBrowserException("The web browser could not be opened.", exception);
        }

        // Completes synchronously: the process is started on the caller's thread before this
        // returns.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Non-private so a test can compose the same start information <see cref="OpenAsync"/> uses without
    /// actually starting a process against the machine's default browser.
    /// </summary>
    internal static ProcessStartInfo StartInfoFor(Uri address)
    {
        // On Windows the shell runs the address directly; on every other OS a helper command is
        // started with the address as its argument.
        if (OperatingSystem.IsWindows())
        {
            // Handed to the shell through its own verb rather than as an argument to anything: the OS then
            // starts whatever the user has registered as their web browser for this scheme.
            return new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true };
        }

        // Any OS that is neither Windows nor macOS is given xdg-open; if that is not installed,
        // the start fails and SystemBrowserException is thrown.
        string command = OperatingSystem.IsMacOS() ? "open" : "xdg-open";
        var startInfo = new ProcessStartInfo(command) { UseShellExecute = false };
        // The address is passed as a single argument, not parsed by a shell.
        startInfo.ArgumentList.Add(address.AbsoluteUri);
        return startInfo;
    }
}

/// <summary>What stopped a browser from being opened at all, wrapping the platform's own exception: causes differ per platform and are not something the UI needs to branch on.</summary>
public sealed class SystemBrowserException : Exception
{
    public SystemBrowserException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
