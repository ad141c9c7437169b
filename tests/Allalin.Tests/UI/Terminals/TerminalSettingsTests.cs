/*
 * Changes the Terminal page of the settings dialog while a terminal is open. It then checks that
 * the open tab takes the new colour scheme at once, that the launch for a new tab uses the chosen
 * shell, and that a freshly built set of services loads the same choices from storage. The awaited
 * WritesInFlight orders these checks after the stores have been written.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.Terminal;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Terminals;

/// <summary>Settings › Terminal: what is chosen applies at once and is there again at the next start.</summary>
[Collection(DataCollection.Name)]
public sealed class TerminalSettingsTests
{
    [AvaloniaFact]
    public async Task Terminal_choices_reach_open_and_new_terminals_and_are_kept_for_the_next_start()
    {
        using var shell = await Shell.StartAsync();
        using var settings = Assert.IsType<DialogSettingsPrompts>(shell.Service<SettingsPrompts>()).CreateSettings(shell.Window());
        var page = settings.Terminal!;
        await shell.Main.NewTerminalCommand.ExecuteAsync(null);
        var open = Assert.IsType<TerminalTabViewModel>(shell.Main.SelectedTab);

        // Each choice is picked from the page's own list by value, as a selection in the dialog
        // would pick it.
        page.SelectedShell = page.Shells.Single(choice => Equals(choice.Value, "/bin/sh"));
        page.SelectedScrollback = page.Scrollbacks.Single(choice => Equals(choice.Value, 1_000));
        page.RestoresSessions = false;
        page.SelectedScheme = page.Schemes.Single(scheme => scheme.Background == "#1e293b");
        // Waits for the choices to be stored; the fresh build below can only read what has already
        // been written.
        await page.WritesInFlight;

        Assert.Equal(Avalonia.Media.Color.Parse("#1e293b"), open.BackgroundColor);
        Assert.Equal("/bin/sh", shell.Service<TerminalSessions>().LaunchForANewTab().App);
        // Built anew, these services see the choices only through what was stored.
        using var nextStart = AppServices.Build();
        await nextStart.GetRequiredService<StoredTerminalPreferences>().LoadAsync();
        // The stored settings hold the chosen shell, scrollback of 1,000, session restore turned
        // off and the scheme's background.
        Assert.Equal(new TerminalSettings("/bin/sh", null, 1_000, false, "#1e293b", "#e2e8f0", false), nextStart.GetRequiredService<TerminalPreferences>().Current);
    }
}
