namespace Allalin.Core;

/// <summary>Whether a <see cref="SharingGrant"/> is for a whole Workspace or one Connection.</summary>
public enum SharingScope
{
    Workspace,
    Connection,
}
