namespace Allalin.UI;

/// <summary>
/// What a terminal tab starts: the program, its arguments, the directory it starts
/// in, and the name of the shell it runs.
/// </summary>
public sealed record TerminalLaunch
{
    /// <exception cref="ArgumentException">
    /// <paramref name="app"/>, <paramref name="workingDirectory"/> or <paramref name="shellName"/>
    /// was empty or white space.
    /// </exception>
    /// <exception cref="ArgumentNullException">An argument was <see langword="null"/>.</exception>
    public TerminalLaunch(string app, IReadOnlyList<string> arguments, string workingDirectory, string shellName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(app);
        // Arguments may be empty; only null is refused. The list is kept as given, not copied.
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(shellName);

        App = app;
        Arguments = arguments;
        WorkingDirectory = workingDirectory;
        ShellName = shellName;
    }

    public string App { get; }

    public IReadOnlyList<string> Arguments { get; }

    public string WorkingDirectory { get; }

    public string ShellName { get; }
}
