using System.Diagnostics;

namespace Allalin.UI.Drives;

/// <summary>
/// A secret in the obscured form rclone's configuration takes for passwords, made by rclone itself
/// (<c>rclone obscure -</c>, the secret on standard input so it never shows in a process list).
/// </summary>
internal static class RcloneObscure
{
    /// <summary>How long rclone is given to obscure one secret.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <exception cref="InvalidOperationException">rclone is missing or could not obscure the secret.</exception>
    public static string Obscure(string secret)
    {
        ArgumentNullException.ThrowIfNull(secret);
        var rclone = RcloneDriveMounter.FindOnPath(DrivePlatforms.Current, File.Exists)
            ?? throw new InvalidOperationException(RcloneDriveMounter.NoRcloneText);

        var start = new ProcessStartInfo(rclone)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add("obscure");
        start.ArgumentList.Add("-");

        using var process = Process.Start(start) ?? throw new InvalidOperationException("rclone did not start.");
        process.StandardInput.Write(secret);
        process.StandardInput.Close();
        var obscured = process.StandardOutput.ReadToEnd().Trim();
        var errors = process.StandardError.ReadToEnd();
        if (!process.WaitForExit(Timeout) || process.ExitCode != 0 || obscured.Length == 0)
        {
            throw new InvalidOperationException("rclone could not obscure a secret: " + errors.Trim());
        }

        return obscured;
    }
}
