/*
 * Builds AppServices' container for each test, with AnsweringHostKeyPrompts in place of the
 * host-key prompt, so the test's Answer decides every prompt. ConnectionTest and KnownHostsFile
 * come from that same provider, so a key trusted during a test shows up in KnownHosts and is found
 * by the next test run. The offline test builds a second provider whose connectivity probe always
 * reports offline. AnsweringHostKeyPrompts records every status it is asked about and reaches its
 * decision through HostKeyViewModel's commands.
 */
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Allalin.Tests.UI.Connections;

/// <summary>
/// Testing a connection before it is saved (the ConnectionTest AppServices makes, with the reachability check and
/// SshHostKeyTrust over the KnownHostsFile in the data folder), against the local sshd and vsftpd, and the host-key
/// prompt that an SFTP server meets first, answered by the person.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class ConnectionTestJobsTests : IDisposable
{
    private readonly DataFolder _data = new();
    private readonly AnsweringHostKeyPrompts _prompts = new();
    private readonly ServiceProvider _services;

    /// <summary>
    /// The container is built once per test instance, so the known hosts start empty in every test.
    /// </summary>
    public ConnectionTestJobsTests() => _services = Services().BuildServiceProvider();

    public void Dispose()
    {
        _services.Dispose();
        _data.Dispose();
    }

    /// <summary>AppServices' registrations, with the person at the host-key prompt.</summary>
    private IServiceCollection Services() => new ServiceCollection().AddAllalinServices().AddSingleton<HostKeyPrompts>(_prompts);

    private ConnectionTest Test() => _services.GetRequiredService<ConnectionTest>();

    private KnownHostsFile KnownHosts => _services.GetRequiredService<KnownHostsFile>();

    private static NewConnectionDetails Sftp(string password = "allalin-test-password") => NewConnectionDetails.Create(
        ProviderType.Sftp, string.Empty, new Dictionary<string, string>
        {
            ["Host"] = "127.0.0.1", ["Port"] = "2222", ["Username"] = "allalintest",
            [ConnectionFieldCatalog.SftpAuthMethodKey] = ConnectionFieldCatalog.SftpPasswordAuthValue, ["Password"] = password,
        });

    private static NewConnectionDetails Ftp(string password) => NewConnectionDetails.Create(
        ProviderType.Ftp, string.Empty, new Dictionary<string, string>
        {
            ["Host"] = "127.0.0.1", ["Port"] = "2121", ["Username"] = "allalintest", ["Password"] = password, ["EncryptionMode"] = "Explicit",
        });

    [Fact]
    public async Task An_sftp_server_is_tested_once_its_new_host_key_is_trusted_and_not_asked_about_again()
    {
        _prompts.Answer = HostKeyDecision.Trust;

        var first = await Test().TestAsync(Sftp());
        // The second run uses the same KnownHostsFile, so the key stored by the first run is found
        // and no second prompt appears; only New is recorded.
        var second = await Test().TestAsync(Sftp());

        Assert.True(first.Succeeded, first.Message);
        Assert.True(second.Succeeded, second.Message);
        Assert.Equal([SshHostKeyStatus.New], _prompts.Asked);
        Assert.True(Assert.Single(KnownHosts.List()).IsFor("127.0.0.1", 2222));
    }

    [Fact]
    public async Task A_refused_host_key_fails_the_test_and_is_not_trusted()
    {
        _prompts.Answer = HostKeyDecision.Refuse;

        var result = await Test().TestAsync(Sftp());

        Assert.Equal(ConnectionTestOutcome.Failed, result.Outcome);
        // A refused key is not written, so the list stays empty.
        Assert.Empty(KnownHosts.List());
    }

    [Fact]
    public async Task A_changed_host_key_is_trusted_only_when_it_replaces_the_old_one()
    {
        // This pre-trusts a key for the same host and port that the server will not present,
        // written in SSH wire form: a 4-byte length before each field, 11 bytes of type name and
        // 32 key bytes. The real key is therefore reported as Changed.
        KnownHosts.Trust(SshHostKey.Create("127.0.0.1", 2222, "ssh-ed25519", [0, 0, 0, 11, .. "ssh-ed25519"u8, 0, 0, 0, 32, .. new byte[32]]));
        _prompts.Answer = HostKeyDecision.Replace;

        var result = await Test().TestAsync(Sftp());

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal([SshHostKeyStatus.Changed], _prompts.Asked);
        // After Replace, the planted key is gone, not just joined by the new one.
        Assert.DoesNotContain(KnownHosts.List(), key => key.KeyBase64.EndsWith("AAAA", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData("allalin-test-password", ConnectionTestOutcome.Connected)]
    [InlineData("not the password", ConnectionTestOutcome.Failed)]
    public async Task An_ftp_server_is_tested_with_the_details_typed(string password, ConnectionTestOutcome expected)
    {
        var result = await Test().TestAsync(Ftp(password));

        Assert.Equal(expected, result.Outcome);
        if (expected == ConnectionTestOutcome.Failed)
        {
            // A wrong password is reported under the AuthFailure headline, which the message
            // starts with.
            Assert.StartsWith(ProviderFailureText.HeadlineFor(ErrorReason.AuthFailure), result.Message);
        }
    }

    [Fact]
    public async Task A_computer_that_is_offline_is_told_so_rather_than_that_its_details_are_wrong()
    {
        // The last registration of a service wins in Microsoft's container, so this probe replaces
        // AppServices' own; await using disposes the extra provider.
        await using var offline = Services().AddSingleton<IConnectivityProbe>(new OfflineProbe()).BuildServiceProvider();
        var result = await offline.GetRequiredService<ConnectionTest>().TestAsync(Ftp("not the password"));

        // Even with a wrong password, the offline text is shown rather than a login failure.
        Assert.Equal(ProviderConnectionTest.OfflineText, result.Message);
    }

    private sealed class OfflineProbe : IConnectivityProbe
    {
        public ConnectivityState Probe() => ConnectivityState.Offline;
    }

    [Fact]
    public async Task A_trusted_host_key_is_removed_in_settings_only_once_the_removal_is_confirmed()
    {
        _prompts.Answer = HostKeyDecision.Trust;
        Assert.True((await Test().TestAsync(Sftp())).Succeeded);
        // The lambda reads confirms at each removal, so the first removal is declined and keeps
        // the host, and the second is confirmed and removes it.
        var confirms = false;
        using var trustedHosts = new TrustedHostsSettingsViewModel(KnownHosts, _ => Task.FromResult(confirms),
            new InlineDispatcher(), NullLogger<TrustedHostsSettingsViewModel>.Instance);

        await trustedHosts.RemoveAsync(Assert.Single(trustedHosts.Hosts));
        Assert.Single(KnownHosts.List());

        confirms = true;
        await trustedHosts.RemoveAsync(Assert.Single(trustedHosts.Hosts));
        Assert.Empty(KnownHosts.List());
        Assert.True(trustedHosts.HasNoHosts);
    }
}

/// <summary>The host-key question answered as a person would in HostKeyDialog, through its view model.</summary>
internal sealed class AnsweringHostKeyPrompts : HostKeyPrompts
{
    public HostKeyDecision Answer { get; set; }

    public List<SshHostKeyStatus> Asked { get; } = [];

    public override Task<HostKeyDecision> DecideAsync(SshHostKeyCheck check, CancellationToken cancellationToken = default)
    {
        Asked.Add(check.Status);
        // The replacement is marked as confirmed up front, as a person would do before choosing
        // Replace.
        var question = new HostKeyViewModel(check) { HasConfirmedReplacement = true };
        // Any Answer other than Trust or Replace runs the refuse command.
        var command = Answer switch
        {
            HostKeyDecision.Trust => question.TrustCommand,
            HostKeyDecision.Replace => question.ReplaceCommand,
            _ => question.RefuseCommand,
        };
        command.Execute(null);
        // If running the command left no decision, the host key is refused.
        return Task.FromResult(question.IsDecided ? question.Decision : HostKeyDecision.Refuse);
    }
}
