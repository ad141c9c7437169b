namespace Allalin.Security;

/// <summary>The outcome of moving the encrypted credential file's contents into the OS-native
/// store.</summary>
public sealed class CredentialMigrationResult
{
    /// <summary>
    /// The counts default to zero. Only Moved results carry non-zero counts.
    /// </summary>
    internal CredentialMigrationResult(
        CredentialMigrationOutcome outcome,
        int moved = 0,
        int alreadyThere = 0,
        int keptInFile = 0,
        string? problem = null)
    {
        Outcome = outcome;
        Moved = moved;
        AlreadyThere = alreadyThere;
        KeptInFile = keptInFile;
        Problem = problem;
    }

    /// <summary>
    /// Failed is deliberately absent from KeepUsingFile: a store that refused writes still serves
    /// as the vault.
    /// </summary>
    public CredentialMigrationOutcome Outcome { get; }

    /// <summary>How many connections' credentials moved into the OS-native store this run, each
    /// one read back before the file gave its up.</summary>
    public int Moved { get; }

    /// <summary>How many connections already held exactly these credentials in the OS-native
    /// store.</summary>
    public int AlreadyThere { get; }

    /// <summary>How many connections are still remembered in the file because the OS-native
    /// store already held something different under the same id.</summary>
    public int KeptInFile { get; }

    /// <summary>Why credentials stayed in the file, when they did: what the OS store refused,
    /// why the file's contents could not be read, or that a master password protects it.
    /// <see langword="null"/> when nothing stood in the way.</summary>
    public string? Problem { get; }

    /// <summary>Whether the rest of Allalin must keep reading the encrypted file: it is protected
    /// by a master password, or it could not be read.</summary>
    public bool KeepUsingFile => Outcome is CredentialMigrationOutcome.KeptPasswordProtectedFile
        or CredentialMigrationOutcome.FileUnreadable;

    /// <summary>Names what migrating the credential file accomplished.</summary>
    public override string ToString() => Outcome switch
    {
        CredentialMigrationOutcome.NothingToMove => "No credentials needed moving into the OS-native store.",
        CredentialMigrationOutcome.Moved =>
            $"Moved {Moved} connections' credentials into the OS-native store " +
            $"({AlreadyThere} were already there, {KeptInFile} left in the encrypted file " +
            "because the OS store already held something different).",
        CredentialMigrationOutcome.KeptPasswordProtectedFile =>
            "Credentials stay in the encrypted file because a master password protects it.",
        CredentialMigrationOutcome.FileUnreadable =>
            $"The encrypted credential file could not be read: {Problem}",
        _ => $"Credentials could not be moved into the OS-native store: {Problem}",
    };

    /// <summary>
    /// One instance shared by every run. Nothing on the class can be set after construction.
    /// </summary>
    internal static CredentialMigrationResult NothingToMove { get; } =
        new(CredentialMigrationOutcome.NothingToMove);
}
