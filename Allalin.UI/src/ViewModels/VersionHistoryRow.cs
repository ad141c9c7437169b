using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One version of an object as the history panel lists it: the version identifier, when it was written, how
/// large it is and whether it is the object's current content. Mapped from the provider's own record of the
/// version.
/// </summary>
public sealed class VersionHistoryRow
{
  public VersionHistoryRow(StorageItemVersion version)
  {
    // The provider's record is kept whole so later actions on the row can use the exact version,
    // not the formatted text.
    Version = version;
    ModifiedText = FormatWhen(version.LastModifiedAt);
    // Sizes go through the same formatter as the item list, so a version's size reads the same as
    // the item's.
    SizeText = StorageItemViewModel.FormatSize(version.SizeInBytes);
  }

  /// <summary>The version exactly as the provider reported it.</summary>
  public StorageItemVersion Version { get; }

  /// <summary>The provider's identifier of this version.</summary>
  public string VersionId => Version.VersionId;

  /// <summary>Whether this version is the object's latest content.</summary>
  public bool IsCurrent => Version.IsCurrent;

  /// <summary>When the version was written, in local time.</summary>
  public string ModifiedText { get; }

  /// <summary>The version's size, in the same units the other destination sizes use.</summary>
  public string SizeText { get; }

  /// <summary>A note for the person that this version is the object's current content; empty for older ones.</summary>
  public string CurrentText => IsCurrent ? Localized.Of("Current version") : string.Empty;

  /// <summary>
  /// Stored instants are shown in the machine's local time with a fixed invariant pattern, for
  /// example 2024-03-05 14:07:09, so the digits do not depend on the UI language.
  /// </summary>
  internal static string FormatWhen(DateTimeOffset? when) =>
    when is { } written
      ? written.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
      : Localized.Of("Unknown date");
}
