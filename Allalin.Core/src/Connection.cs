namespace Allalin.Core;

/// <summary>A configured, named connection to one remote storage account.</summary>
public sealed class Connection
{
    /// <summary>The value a credential reference is replaced with when a connection is rendered as text, so a secret reference never reaches diagnostics via string formatting.</summary>
    public const string RedactedCredentialReference = "[redacted]";
    private Connection() { }

    /// <param name="rootPath">May be empty: a connection to the service with no specific container or share selected yet.</param>
    public static Connection Create(ProviderType providerType, string credentialReference, string rootPath)
    {
        // A blank reference is rejected here and in UpdateCredentialReference, so
        // CredentialReference is never null or whitespace after creation.
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialReference);
        // An empty root path is allowed; only null is refused.
        ArgumentNullException.ThrowIfNull(rootPath);
        return new Connection
        {
            Id = Guid.CreateVersion7(),
            ProviderType = providerType,
            CredentialReference = credentialReference,
            RootPath = rootPath
        };
    }

    public Guid Id { get; private set; }

    /// <summary>The Workspace this Connection belongs to; <see cref="Guid.Empty"/> until it is assigned to one.</summary>
    public Guid WorkspaceId { get; private set; }

    public ProviderType ProviderType { get; private set; }

    /// <summary>An opaque reference to a secret, never the secret itself. Replaced wholesale by <see cref="UpdateCredentialReference"/>.</summary>
    public string CredentialReference { get; private set; }

    /// <summary>A container or share name; empty for a connection that has not selected one yet.</summary>
    public string RootPath { get; private set; }

    /// <summary>The folder on this machine this connection syncs into, or null for a connection that has no local copy.</summary>
    public string? LocalFolderPath { get; private set; }

    /// <summary>An optional, person-chosen name for this Connection; null when none was set.</summary>
    public string? Name { get; private set; }

    /// <summary>Whether this connection's <see cref="RootPath"/> should be mounted as a drive letter. See <see cref="ChangeMountAsDrive"/> for which <see cref="ProviderType"/> values can actually honour it.</summary>
    public bool MountAsDrive { get; private set; }

    /// <summary>Serialized form of this connection's optional sync filter settings (<see cref="SyncFilterSettings"/>), kept like <see cref="SerializedTags"/> as a flat value. Null means no filter was configured.</summary>
    public string? SyncFilters { get; private set; }

    /// <summary>
    /// Kept as one flat string; Tags parses it again on every read, so callers that read it
    /// repeatedly should keep the result.
    /// </summary>
    public string? SerializedTags { get; private set; }

    /// <summary>The set of named tags this connection is grouped under; see <see cref="ChangeTags"/>.</summary>
    public IReadOnlyList<string> Tags => ConnectionTags.Parse(SerializedTags);

    /// <summary>Whether this Connection has a local sync folder configured at all; see <see cref="LocalFolderPath"/>.</summary>
    public bool CanBeSynced => LocalFolderPath is not null;

    /// <summary>Replaces only the credential reference; the connection's identity and <see cref="RootPath"/> stay the same. See <see cref="CredentialReference"/>.</summary>
    public void UpdateCredentialReference(string credentialReference)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialReference);
        CredentialReference = credentialReference;
    }

    /// <summary>Changes which container or share this connection targets without changing its identity.</summary>
    public void ChangeRootPath(string rootPath)
    {
        ArgumentNullException.ThrowIfNull(rootPath);
        RootPath = rootPath;
    }

    /// <summary>Sets or clears this Connection's human-friendly name; null or blank clears it. Like <see cref="ChangeRootPath"/>, this never changes which remote account or secret this connection points at.</summary>
    public void Rename(string? name) => Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();

    /// <summary>Whether a Connection of this provider type can ever be rendered as a mounted drive letter, regardless of its <see cref="MountAsDrive"/> setting.</summary>
    public static bool CanMountAsDrive(ProviderType providerType)
        => providerType is ProviderType.AmazonS3 or ProviderType.AzureBlob or ProviderType.GoogleCloudStorage
            or ProviderType.Sftp or ProviderType.Ssh
            or ProviderType.GoogleDrive or ProviderType.Dropbox or ProviderType.OneDrive;

    /// <summary>Sets whether this connection's <see cref="RootPath"/> should be mounted as its own drive; throws for a <see cref="ProviderType"/> <see cref="CanMountAsDrive"/> reports unsupported, so a caller can never enable mounting where it can't apply.</summary>
    public void ChangeMountAsDrive(bool mountAsDrive)
    {
        // Turning mounting off is always allowed, even for a provider that cannot mount, so an
        // unsupported setting can still be cleared.
        if (mountAsDrive && !CanMountAsDrive(ProviderType))
            throw new InvalidOperationException($"A {ProviderType} Connection cannot be mounted as a drive.");
        MountAsDrive = mountAsDrive;
    }

    /// <summary>Sets every tag this connection is grouped under, replacing whatever it previously had. The wire format is <see cref="ConnectionTags.Serialize"/>.</summary>
    public void ChangeTags(IEnumerable<string>? tags) => SerializedTags = ConnectionTags.Serialize(tags);

    /// <summary>Sets which folder on this machine this connection syncs into; null or blank clears it. Like <see cref="ChangeRootPath"/>, this never changes which remote account or secret the connection points at.</summary>
    public void ChangeLocalFolder(string? localFolderPath)
        => LocalFolderPath = string.IsNullOrWhiteSpace(localFolderPath) ? null : localFolderPath.Trim();

    /// <summary>Sets this connection's include/exclude sync filters, stored in their serialized form like <see cref="ChangeTags"/>.</summary>
    public void ChangeSyncFilters(SyncFilterSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only the serialized form is kept, so TryReadSyncFilters parses it again and can report a
        // problem if the stored string cannot be read.
        SyncFilters = settings.Serialize();
    }

    /// <summary>Reads this connection's stored sync filter settings. False (with the parse error in <paramref name="problem"/>) means the stored string could not be read.</summary>
    public bool TryReadSyncFilters(out SyncFilterSettings settings, out string problem)
        => SyncFilterSettings.TryParse(SyncFilters, out settings, out problem);

    /// <summary>Assigns this connection to a Workspace.</summary>
    internal void AssignToWorkspace(Guid workspaceId)
    {
        if (workspaceId == Guid.Empty) throw new ArgumentException("Workspace id must not be empty.", nameof(workspaceId));
        WorkspaceId = workspaceId;
    }

    // Deliberately omits CredentialReference: a credential reference must never leak
    // via ToString().
    public override string ToString()
        => $"Connection {{ Id = {Id}, WorkspaceId = {WorkspaceId}, ProviderType = {ProviderType}, "
           + $"RootPath = {RootPath}, CredentialReference = {RedactedCredentialReference} }}";
}
