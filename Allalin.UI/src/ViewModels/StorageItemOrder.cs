using System;
using Allalin.Core;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The order item lists are arranged by: folders before files, then by one column and one direction,
/// with name and then path breaking ties.
/// </summary>
public static class StorageItemOrder
{
    /// <summary>
    /// <paramref name="left"/> and <paramref name="right"/>'s relative order under <paramref name="column"/>
    /// and <paramref name="direction"/>. Folders come before files in either direction; items that tie on the
    /// column are ordered by name, then by path.
    /// </summary>
    public static int Compare(StorageItemViewModel? left, StorageItemViewModel? right, FileListSortColumn column, FileListSortDirection direction)
    {
        // Covers two nulls as well as the same instance.
        if (ReferenceEquals(left, right)) return 0;
        // Nulls sort after every item, whatever the direction.
        if (left is null) return 1;
        if (right is null) return -1;

        // Folders come first whatever the direction.
        if (left.IsFolder != right.IsFolder) return left.IsFolder ? -1 : 1;

        // An undefined column, including Workspace, gives 0, so items fall through to the name and
        // path tie-breaks.
        int result = column switch
        {
            FileListSortColumn.Name => CompareNames(left.Name, right.Name),
            FileListSortColumn.Size => CompareKnownFirst(SizeOf(left), SizeOf(right), direction),
            FileListSortColumn.Modified => CompareKnownFirst(ModifiedOf(left), ModifiedOf(right), direction),
            FileListSortColumn.Type => CompareNames(left.TypeText, right.TypeText),
            FileListSortColumn.Items => CompareKnownFirst(ItemCountOf(left), ItemCountOf(right), direction),
            _ => 0,
        };

        // Only the column result is reversed; the tie-breaks below stay ascending in both
        // directions.
        if (result != 0) return direction == FileListSortDirection.Descending ? -result : result;

        int byName = CompareNames(left.Name, right.Name);
        // Path decides last, so items with names that compare equal still have a stable, total
        // order.
        return byName != 0 ? byName : string.CompareOrdinal(left.Path, right.Path);
    }

    /// <summary>
    /// <paramref name="left"/> and <paramref name="right"/>'s relative order by name: characters compare
    /// case-insensitively, and runs of digits compare by their value.
    /// </summary>
    public static int CompareNames(string? left, string? right)
    {
        // Null names compare as empty, so they sort before any non-empty name.
        left ??= string.Empty;
        right ??= string.Empty;

        int leftIndex = 0;
        int rightIndex = 0;
        while (leftIndex < left.Length && rightIndex < right.Length)
        {
            // Only when both sides are at a digit are digits treated as numbers; a digit against a
            // letter compares as characters.
            if (char.IsAsciiDigit(left[leftIndex]) is true && char.IsAsciiDigit(right[rightIndex]) is true)
            {
                int leftRunEnd = leftIndex;
                int rightRunEnd = rightIndex;
                while (leftRunEnd < left.Length && char.IsAsciiDigit(left[leftRunEnd])) leftRunEnd++;
                while (rightRunEnd < right.Length && char.IsAsciiDigit(right[rightRunEnd])) rightRunEnd++;

                // "file2" sorts before "file10" because the runs compare as 2 and 10, not
                // character by character.
                int byValue = CompareDigitRuns(left.AsSpan(leftIndex, leftRunEnd - leftIndex), right.AsSpan(rightIndex, rightRunEnd - rightIndex));
                if (byValue != 0) return byValue;

                leftIndex = leftRunEnd;
                rightIndex = rightRunEnd;
                continue;
            }

            // Invariant upper-casing keeps the order the same under every culture.
            int byCharacter = char.ToUpperInvariant(left[leftIndex]).CompareTo(char.ToUpperInvariant(right[rightIndex]));
            if (byCharacter != 0) return byCharacter;

            leftIndex++;
            rightIndex++;
        }

        // The name with fewer characters left sorts first; otherwise fall back to ordinal order.
        int byLength = (left.Length - leftIndex).CompareTo(right.Length - rightIndex);
        // The ordinal fallback separates names equal except for case, such as "A" and "a", so the
        // order is total.
        return byLength != 0 ? byLength : string.CompareOrdinal(left, right);
    }

    /// <summary>
    /// Two digit runs, their leading zeros dropped: longer means greater, same length by digits; equal values
    /// are ordered by the untrimmed lengths (<c>3</c> before <c>03</c>).
    /// </summary>
    private static int CompareDigitRuns(ReadOnlySpan<char> left, ReadOnlySpan<char> right)
    {
        ReadOnlySpan<char> leftValue = left.TrimStart('0');
        ReadOnlySpan<char> rightValue = right.TrimStart('0');

        // Once leading zeros are dropped, a longer run is a larger value, whatever its length,
        // with no overflow.
        if (leftValue.Length != rightValue.Length) return leftValue.Length.CompareTo(rightValue.Length);

        int byDigits = leftValue.SequenceCompareTo(rightValue);
        // Equal values fall back to the untrimmed length, so "3" sorts before "03" and "003".
        return byDigits != 0 ? Math.Sign(byDigits) : left.Length.CompareTo(right.Length);
    }

    /// <summary>
    /// <paramref name="left"/> and <paramref name="right"/>'s order, where a missing value sorts last in
    /// either direction.
    /// </summary>
    private static int CompareKnownFirst<T>(T? left, T? right, FileListSortDirection direction) where T : struct, IComparable<T>
    {
        if (!left.HasValue && !right.HasValue) return 0;
        if (!left.HasValue || !right.HasValue)
        {
            // Pre-negated in descending so the caller's reversal cancels it, keeping missing
            // values last either way.
            int known = !left.HasValue ? 1 : -1;
            return direction == FileListSortDirection.Descending ? -known : known;
        }

        return left.Value.CompareTo(right.Value);
    }

    /// <summary>
    /// A negative file size is treated as unknown and sorts last.
    /// </summary>
    private static long? SizeOf(StorageItemViewModel item) => item.IsFolder
        ? item.FolderDetails?.TotalBytes
        : item.SizeInBytes is >= 0 ? item.SizeInBytes : null;

    /// <summary>
    /// UTC ticks so that values with different offsets compare by instant.
    /// </summary>
    private static long? ModifiedOf(StorageItemViewModel item)
        => (item.IsFolder ? item.FolderDetails?.NewestModifiedAt : item.LastModifiedAt)?.UtcTicks;

    /// <summary>
    /// Files have no item count, so under Items they sort after every folder with a known count.
    /// </summary>
    private static int? ItemCountOf(StorageItemViewModel item) => item.IsFolder ? item.FolderDetails?.ItemCount : null;
}
