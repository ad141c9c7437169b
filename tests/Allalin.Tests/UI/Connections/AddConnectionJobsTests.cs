/*
 * Sets the vault override to the encrypted file and puts a client id for each browser kind into
 * the environment, and only then builds AppServices' container. The host-key prompt is replaced
 * with one that always trusts. Each test then walks the wizard as a person would: check the plan,
 * pick the kind, go on, fill the name and fields, sign in when offered, test, and create.
 * Afterwards it reads the saved connection from the repository and opens it through the provider
 * factory. ValuesForAsync creates the S3 bucket and Azure container beforehand, so the test and
 * the listing find them.
 */
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allalin.Tests.UI.Connections;

/// <summary>
/// Adding a connection of every kind the wizard offers, from choosing its kind to opening it: AddConnectionViewModel
/// over what AppServices gives DialogAddConnectionPrompts (the connection creation with the plan's caps and the vault,
/// the connection test, the sign-in), then AppServices' provider factory. The person answers the host-key question.
/// Each kind talks to its local server: moto, Azurite, sshd, vsftpd and the cloud stand-in.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class AddConnectionJobsTests : IDisposable
{
    private static readonly ProviderType[] BrowserKinds = [ProviderType.GoogleDrive, ProviderType.Dropbox, ProviderType.OneDrive];

    private readonly DataFolder _data = new();
    private readonly ServiceProvider _services;

    public AddConnectionJobsTests()
    {
        // These variables are set before the container is built, so services that read them see
        // the test values.
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        foreach (var kind in BrowserKinds)
        {
            Environment.SetEnvironmentVariable(BuiltInOAuthClients.EnvironmentNameFor(kind, "CLIENT_ID"), "allalin-test-" + kind);
        }

        // The later HostKeyPrompts registration overrides AppServices' own, so an SFTP or SSH
        // server's new key is trusted without a dialog.
        _services = new ServiceCollection().AddAllalinServices()
            .AddSingleton<HostKeyPrompts>(new AnsweringHostKeyPrompts { Answer = HostKeyDecision.Trust })
            .BuildServiceProvider();
    }

    public void Dispose()
    {
        foreach (var kind in BrowserKinds)
        {
            Environment.SetEnvironmentVariable(BuiltInOAuthClients.EnvironmentNameFor(kind, "CLIENT_ID"), null);
        }

        _services.Dispose();
        _data.Dispose();
    }

    /// <summary>The wizard with what DialogAddConnectionPrompts hands it from the container.</summary>
    private AddConnectionViewModel Wizard() => ActivatorUtilities.CreateInstance<AddConnectionViewModel>(_services);

    [Theory]
    [InlineData(ProviderType.AmazonS3)]
    [InlineData(ProviderType.AzureBlob)]
    [InlineData(ProviderType.GoogleCloudStorage)]
    [InlineData(ProviderType.Sftp)]
    [InlineData(ProviderType.Ftp)]
    [InlineData(ProviderType.Ssh)]
    [InlineData(ProviderType.GoogleDrive)]
    [InlineData(ProviderType.Dropbox)]
    [InlineData(ProviderType.OneDrive)]
    public async Task A_connection_of_each_kind_is_added_tested_and_opened(ProviderType kind)
    {
        var wizard = Wizard();
        await wizard.CheckPlanLimitAsync(TestContext.Current.CancellationToken);
        // Single throws if the wizard does not offer this kind, or offers it twice.
        wizard.SelectedProvider = wizard.Providers.Single(option => option.ProviderType == kind);
        wizard.NextCommand.Execute(null);
        wizard.Name = "Test " + kind;
        foreach (var (key, value) in await ValuesForAsync(kind))
        {
            // Each key must match exactly one wizard field; a key the wizard lacks fails the test
            // here.
            wizard.Fields.Single(field => field.Key == key).Value = value;
        }

        // Sign-in runs only where the wizard offers it, and its failure message becomes the
        // assertion's message.
        if (wizard.OffersSignIn)
        {
            await wizard.SignInCommand.ExecuteAsync(null);
            Assert.True(wizard.IsSignedIn, wizard.FailureMessage);
        }

        await wizard.TestConnectionCommand.ExecuteAsync(null);
        // The test message is shown when there is one; otherwise the failure message is.
        Assert.True(wizard.ShowsTestSuccess, wizard.TestMessage ?? wizard.FailureMessage);
        await wizard.CreateCommand.ExecuteAsync(null);
        Assert.True(wizard.IsCreated, wizard.FailureMessage);

        // CreatedConnectionId is read as set once creation succeeds, so the saved record can be
        // looked up by it.
        var saved = (await _services.GetRequiredService<ConnectionRepository>().FindConnectionAsync(wizard.CreatedConnectionId!.Value, TestContext.Current.CancellationToken))!;
        Assert.Equal(kind, saved.ProviderType);
        await using var opened = await _services.GetRequiredService<ConnectionProviderFactory>().ConnectAsync(
            new ActiveConnection(saved.Id, saved.ProviderType, saved.RootPath, saved.Name ?? string.Empty), TestContext.Current.CancellationToken);
        // Reading one entry is enough to show that the connection opens and lists; an empty
        // listing also passes.
        await foreach (var _ in opened.Provider.ListAsync(string.Empty, TestContext.Current.CancellationToken))
        {
            break;
        }
    }

    /// <summary>What a person types into the wizard for each kind, pointed at the local servers.</summary>
    internal static async Task<IReadOnlyDictionary<string, string>> ValuesForAsync(ProviderType kind)
    {
        switch (kind)
        {
            case ProviderType.AmazonS3:
                // The "N" format gives 32 lowercase hex digits without hyphens, and the first 10
                // make each run's bucket name unique.
                var bucket = "allalin-b-" + Guid.NewGuid().ToString("N")[..10];
                var s3 = new Dictionary<string, string>
                {
                    ["AccessKey"] = "testing", ["SecretKey"] = "testing", ["Bucket"] = bucket, ["ServiceUrl"] = "http://127.0.0.1:5000",
                };
                // An admin client built from the same values creates the bucket the wizard will
                // point at, and is disposed afterwards.
                using (var admin = S3ProviderConfig.FromCredentials(ProviderCredentials.Create(Guid.NewGuid(), kind, "", s3)).CreateClient())
                {
                    await admin.PutBucketAsync(new PutBucketRequest { BucketName = bucket });
                }

                return s3;
            case ProviderType.AzureBlob:
                var azure = new Dictionary<string, string>
                {
                    ["AccountName"] = AzureBlobProviderConfig.EmulatorAccountName, ["AccountKey"] = AzureBlobProviderConfig.EmulatorAccountKey,
                    ["Container"] = "allalin-b-" + Guid.NewGuid().ToString("N")[..10], ["ServiceUrl"] = AzureBlobProviderConfig.DefaultEmulatorServiceUrl,
                };
                // CreateIfNotExistsAsync leaves an existing container alone, so rerunning this
                // step does not fail.
                await AzureBlobProviderConfig.FromCredentials(ProviderCredentials.Create(Guid.NewGuid(), kind, "", azure))
                    .CreateContainerClient().CreateIfNotExistsAsync();
                return azure;
            case ProviderType.GoogleCloudStorage:
                return new Dictionary<string, string>
                {
                    ["Bucket"] = "allalin-tests", ["ServiceAccountKeyPath"] = "/var/lib/allalin-cloud-standin/service-account.json",
                };
            // SFTP and SSH use the same server and login, so they share one set of values.
            case ProviderType.Sftp or ProviderType.Ssh:
                return new Dictionary<string, string> { ["Host"] = "127.0.0.1", ["Port"] = "2222", ["Username"] = "allalintest", ["Password"] = "allalin-test-password" };
            case ProviderType.Ftp:
                return new Dictionary<string, string> { ["Host"] = "127.0.0.1", ["Port"] = "2121", ["Username"] = "allalintest", ["Password"] = "allalin-test-password" };
            // Browser kinds get no typed values; their credentials come from the sign-in instead.
            default:
                return new Dictionary<string, string>();
        }
    }
}
