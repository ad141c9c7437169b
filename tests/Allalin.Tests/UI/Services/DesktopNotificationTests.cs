/*
 * Checks, against a real notification daemon, that SystemNotifications delivers over the session
 * bus. One test clicks a notification's action through dunstctl and sees both the action and the
 * Activated event run. The other shows three notifications in one group and finds one on screen.
 * The nested NotificationDaemon fixture starts dbus-daemon, Xvfb and dunst once for the class and
 * both tests share it, so each test closes all notifications at its end. The fixture points this
 * process at the test bus only once dunst owns the notification name, and puts the earlier address
 * back on dispose.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.UI;
using Xunit;

namespace Allalin.Tests.UI.Services;

/// <summary>
/// Desktop notifications as Allalin shows them on Linux: through the Freedesktop notification
/// service on the session bus, here a dunst of the tests' own.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class DesktopNotificationTests(DesktopNotificationTests.NotificationDaemon daemon)
    : IClassFixture<DesktopNotificationTests.NotificationDaemon>
{
    [Fact]
    public async Task A_notification_reaches_the_desktop_and_clicking_it_runs_its_action()
    {
        using var notifier = SystemNotifier.ForThisPlatform(NullLoggerFactory.Instance);
        // Asserted so that a notifier other than the Freedesktop one fails here rather than at the
        // daemon's count.
        Assert.IsType<FreedesktopNotifier>(notifier);
        using var notifications = new SystemNotifications(notifier, new InlineDispatcher());
        // The action runs only when dunst reports the click back over the bus, so the test waits
        // on this source with a time limit; TrySetResult tolerates being called more than once.
        var ran = new TaskCompletionSource();
        var broughtForward = 0;
        notifications.Activated += (_, _) => broughtForward++;

        notifications.Show(NotificationRequest.Warning("Upload failed", "report.pdf could not be uploaded.")
            .WithAction("Retry", () => ran.TrySetResult()));
        // Awaited so the bus call has finished before dunst is asked how many notifications it
        // displays.
        await notifications.DeliveriesInFlight;
        Assert.Equal("1", daemon.Control("count displayed"));

        // Invokes the first action of the displayed notification, the Retry one, and dunst signals
        // the click back over the bus.
        daemon.Control("action 0");
        await ran.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The click also raises Activated once, counted by the handler set above.
        Assert.Equal(1, broughtForward);
        // The daemon outlives this test, so closing everything keeps its displayed count from
        // carrying into the other test.
        daemon.Control("close-all");
    }

    [Fact]
    public async Task A_group_replaces_its_own_notification_rather_than_adding_another()
    {
        using var notifier = SystemNotifier.ForThisPlatform(NullLoggerFactory.Instance);
        // With no minimum interval between deliveries, the three shows are not spaced apart by the
        // options.
        using var notifications = new SystemNotifications(notifier, new InlineDispatcher(),
            NotificationOptions.Default with { MinimumInterval = TimeSpan.Zero });

        for (var i = 0; i < 3; i++)
        {
            // All three requests share the group key "uploads"; the factory gets the group's count
            // and builds the text, so a count of 3 reads "3 files were uploaded.".
            notifications.Show(NotificationRequest.Success("Uploaded", "A file was uploaded.")
                .GroupedAs("uploads", count => NotificationSummary.Of("Uploaded", $"{count} files were uploaded.")));
            await notifications.DeliveriesInFlight;
        }

        // Three shows in one group leave one notification displayed, not three.
        Assert.Equal("1", daemon.Control("count displayed"));
        daemon.Control("close-all");
    }

    /// <summary>
    /// A session D-Bus, an X server for dunst to draw on, and dunst itself, with this process
    /// pointed at that bus.
    /// </summary>
    public sealed class NotificationDaemon : IDisposable
    {
        private const string BusVariable = "DBUS_SESSION_BUS_ADDRESS";
        /// <summary>
        /// HOME and XDG_RUNTIME_DIR of every program started here, so their files stay apart from
        /// the account's own; deleted with its contents on dispose.
        /// </summary>
        private readonly string _home = Directory.CreateTempSubdirectory("allalin-notify-home-").FullName;
        private readonly string? _previousAddress = Environment.GetEnvironmentVariable(BusVariable);
        private readonly List<Process> _processes = [];
        private readonly string _address;
        private readonly string _display;

        public NotificationDaemon()
        {
            // Started first, so it gets neither bus address nor display; --print-address=1 writes
            // the address as its first line of output, read next.
            var bus = Start("dbus-daemon", "--session --nofork --print-address=1");
            _address = bus.StandardOutput.ReadLine() ?? throw new InvalidOperationException("dbus-daemon did not print its address.");
            // -displayfd 1 has Xvfb print the number of the display it took; a colon is put in
            // front, so 5 becomes ":5".
            var x = Start("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 640x480x24");
            _display = ":" + (x.StandardOutput.ReadLine() ?? throw new InvalidOperationException("Xvfb did not name its display."));
            // Started after both reads, so Start hands dunst the bus address and the display.
            Start("dunst", string.Empty);
            WaitForNotificationService();
            // Set last, so this process talks to the test bus only once dunst owns the
            // notification name there.
            Environment.SetEnvironmentVariable(BusVariable, _address);
        }

        /// <summary>Runs dunstctl against the tests' dunst and returns what it printed.</summary>
        public string Control(string arguments)
        {
            // keep: false leaves this short-lived dunstctl out of the kill list; the using
            // disposes it after it exits.
            using var control = Start("dunstctl", arguments, keep: false);
            var output = control.StandardOutput.ReadToEnd().Trim();
            control.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(BusVariable, _previousAddress);
            // Killed in reverse start order, dunst, then Xvfb, then the bus, each waited for
            // before the next.
            foreach (var process in Enumerable.Reverse(_processes))
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit();
                process.Dispose();
            }

            Directory.Delete(_home, recursive: true);
        }

        private Process Start(string program, string arguments, bool keep = true)
        {
            var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            start.Environment["HOME"] = _home;
            start.Environment["XDG_RUNTIME_DIR"] = _home;
            // Both fields are null until the constructor has read them, so programs started
            // earlier run without these variables.
            if (_address is not null) start.Environment[BusVariable] = _address;
            if (_display is not null) start.Environment["DISPLAY"] = _display;
            var process = Process.Start(start) ?? throw new InvalidOperationException(program + " did not start.");
            if (keep) _processes.Add(process);
            return process;
        }

        private void WaitForNotificationService()
        {
            // Up to 100 tries 100 ms apart, about ten seconds plus the time the dbus-send calls
            // themselves take.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                using var ask = Start("dbus-send", "--session --print-reply --dest=org.freedesktop.DBus /org/freedesktop/DBus " +
                    "org.freedesktop.DBus.NameHasOwner string:org.freedesktop.Notifications", keep: false);
                var reply = ask.StandardOutput.ReadToEnd();
                ask.WaitForExit();
                // The printed NameHasOwner reply contains "boolean true" once some process owns
                // org.freedesktop.Notifications on the test bus.
                if (reply.Contains("boolean true")) return;
                Thread.Sleep(100);
            }

            throw new InvalidOperationException("dunst did not offer the notification service on the test bus.");
        }
    }
}
