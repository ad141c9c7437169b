namespace Allalin.Data;

using System;
using Allalin.Core;

/// <summary>
/// The connection as the background process hosts it: everything it needs to mount the drive, and to
/// show which account the drive belongs to.
/// </summary>
public sealed record MountableConnection(Guid Id, ProviderType ProviderType, string RootPath, string Name);
