/*
 * Runs the server job tests over SFTP and FTP against a local test server, and adds SFTP
 * connection checks. TestSshServer holds the account settings and a host key verifier that trusts
 * only the key read from the server's public key file. ServerProviderJobTests routes the
 * parameterless ConnectAsync to an overload that takes a root. That way the same server can be
 * opened at its home or at an absolute root. The SFTP cases check that an untrusted key stops the
 * connection and that a wrong password maps to AuthFailure.
 */
using Allalin.Core;
using Allalin.Providers;
using Xunit;

namespace Allalin.Tests.Providers;

/// <summary>The server's host key, read once from the test sshd, is the only one trusted.</summary>
internal sealed class TestSshServer : ISshHostKeyVerifier
{
    /// <summary>
    /// The FTP suite reuses Host, User and Password with its own port, so one account serves both
    /// protocols.
    /// </summary>
    public const string Host = "127.0.0.1";
    public const int Port = 2222;
    public const string User = "allalintest";
    public const string Password = "allalin-test-password";

    private readonly List<SshHostKey> _trusted = [];

    public static TestSshServer TrustingItsKey()
    {
        var server = new TestSshServer();
        // The key sshd.sh made; the test fails here when sshd was not started.
        var line = File.ReadAllText("/tmp/allalin-sshd/host_ed25519.pub").Split(' ');
        // The first field of the public key line is the key type and the second its base64 body.
        // The trusted key is bound to Host and Port.
        server._trusted.Add(SshHostKey.FromBase64(Host, Port, line[0], line[1]));
        return server;
    }

    /// <summary>
    /// The presented key is compared with the single trusted entry.
    /// </summary>
    public SshHostKeyCheck Check(SshHostKey presented) => SshHostKeyCheck.Evaluate(_trusted, presented);

    public static Dictionary<string, string> Settings() => new()
    {
        ["Host"] = Host, ["Port"] = Port.ToString(), ["Username"] = User, ["AuthMethod"] = "Password", ["Password"] = Password,
    };
}

/// <summary>The jobs of a server signed in to with an account, whose root is absolute or relative to the account's home.</summary>
public abstract class ServerProviderJobTests : ProviderJobTests
{
    /// <summary>
    /// Sealed so every subclass connects through the overload that takes a root; an empty root
    /// means the account's home.
    /// </summary>
    protected sealed override Task<ICloudProvider> ConnectAsync() => ConnectAsync(root: "");

    protected abstract Task<ICloudProvider> ConnectAsync(string root);

    [Fact]
    public async Task An_absolute_root_is_read_from_the_top_and_not_from_the_home_folder()
    {
        await UploadTextAsync(Folder + "/here.txt", "in the home folder");
        // A second connection, rooted at the absolute home path, is opened beside the first one
        // and disposed when the test ends.
        await using var rooted = await ConnectAsync("/home/" + TestSshServer.User);

        // The pane hands on the paths under a root without their leading slash.
        var download = await rooted.DownloadAsync($"home/{TestSshServer.User}/{Folder}/here.txt", new MemoryStream(), cancellationToken: Token);

        Assert.True(download.IsSuccess, download.ErrorMessage);
    }
}

public class SftpProviderTests : ServerProviderJobTests
{
    protected override async Task<ICloudProvider> ConnectAsync(string root)
    {
        var provider = new SftpProvider(TestSshServer.TrustingItsKey());
        await provider.ConnectAsync(Credentials(ProviderType.Sftp, TestSshServer.Settings(), root), Token);
        return provider;
    }

    [Fact]
    public async Task An_unknown_host_key_is_refused_before_signing_in()
    {
        // EmptyTrust trusts no key, so the server's key is New and the connection must end in
        // SshHostKeyException.
        var provider = new SftpProvider(new EmptyTrust());

        var refusal = await Assert.ThrowsAsync<SshHostKeyException>(() =>
            provider.ConnectAsync(Credentials(ProviderType.Sftp, TestSshServer.Settings()), Token));

        Assert.Equal(SshHostKeyStatus.New, refusal.Check.Status);
    }

    [Fact]
    public async Task A_wrong_password_is_an_authentication_failure()
    {
        var settings = TestSshServer.Settings();
        // Only the password changes; the host key and user stay valid, so the failure can come
        // only from authentication.
        settings["Password"] = "not the password";
        var provider = new SftpProvider(TestSshServer.TrustingItsKey());

        // ThrowsAnyAsync also accepts subtypes of ProviderException, since only Reason is checked.
        var failure = await Assert.ThrowsAnyAsync<ProviderException>(() => provider.ConnectAsync(Credentials(ProviderType.Sftp, settings), Token));

        Assert.Equal(ErrorReason.AuthFailure, failure.Reason);
    }

    private sealed class EmptyTrust : ISshHostKeyVerifier
    {
        public SshHostKeyCheck Check(SshHostKey presented) => SshHostKeyCheck.Evaluate([], presented);
    }
}

public class FtpProviderTests : ServerProviderJobTests
{
    protected override async Task<ICloudProvider> ConnectAsync(string root)
    {
        var provider = new FtpProvider();
        // Same host and account as SSH, on port 2121 with explicit encryption.
        await provider.ConnectAsync(Credentials(ProviderType.Ftp, new Dictionary<string, string>
        {
            ["Host"] = TestSshServer.Host, ["Port"] = "2121", ["Username"] = TestSshServer.User,
            ["Password"] = TestSshServer.Password, ["EncryptionMode"] = "Explicit",
        }, root), Token);
        return provider;
    }
}
