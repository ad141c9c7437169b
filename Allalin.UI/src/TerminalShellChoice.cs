using System.Collections.Generic;

namespace Allalin.UI;

/// <summary>One launchable terminal program the terminal panel can offer to run.</summary>
/// <param name="Path">Path of the program to start.</param>
/// <param name="Arguments">Arguments to pass the program.</param>
/// <param name="Name">Human label for the choice — usually the program's own name.</param>
public sealed record TerminalShellChoice(string Path, IReadOnlyList<string> Arguments, string Name);
