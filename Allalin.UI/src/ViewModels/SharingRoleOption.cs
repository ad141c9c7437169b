namespace Allalin.UI.ViewModels;

using Allalin.Core;

/// <summary>One choice in a sharing scope's role picker; a null role means the scope is not shared.</summary>
public sealed record SharingRoleOption(SharingRole? Role, SharingScope Scope)
{
    public string Label => SharingPermissionsText.RoleLabel(Role, Scope);

    public override string ToString() => Label;
}
