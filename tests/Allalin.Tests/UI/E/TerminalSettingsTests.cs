using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.Terminal;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.E;

/// <summary>Settings › Terminal: what is chosen applies at once and is there again at the next start.</summary>
[Collection(DataCollection.Name)]
public sealed class TerminalSettingsTests : IDisposable
{
    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task Terminal_choices_reach_open_and_new_terminals_and_are_kept_for_the_next_start()
    {
        var preferences = new TerminalPreferences();
        var page = new TerminalSettingsViewModel(new StoredTerminalPreferences(preferences, new UiStateStore(_data.Contexts)),
            NullLogger<TerminalSettingsViewModel>.Instance, [new TerminalShellChoice("/bin/sh", [], "sh")]);
        using var open = new TerminalTabViewModel("bash", "bash", (_, _, _) => throw new NotSupportedException(), null, 100,
            new LocalTerminalTests.InlineDispatcher(), _ => { }, _ => { }, preferences: preferences);

        page.SelectedShell = page.Shells.Single(choice => Equals(choice.Value, "/bin/sh"));
        page.SelectedScrollback = page.Scrollbacks.Single(choice => Equals(choice.Value, 1_000));
        page.RestoresSessions = false;
        page.SelectedScheme = page.Schemes.Single(scheme => scheme.Background == "#1e293b");
        await page.WritesInFlight;

        Assert.Equal(Avalonia.Media.Color.Parse("#1e293b"), open.BackgroundColor);

        Assert.Equal("/bin/sh", new PtyTerminalSessions(preferences, NullLogger<PtyTerminalSessions>.Instance).LaunchForANewTab().App);
        _data.Restart();
        var restored = new TerminalPreferences();
        await new StoredTerminalPreferences(restored, new UiStateStore(_data.Contexts)).LoadAsync();
        Assert.Equal(new TerminalSettings("/bin/sh", null, 1_000, false, "#1e293b", "#e2e8f0", false), restored.Current);
    }
}
