/*
 * Reasons a folder name may be rejected; values start at 1, so zero names none.
 */
namespace Allalin.Core;

public enum FolderNameProblem
{
    Blank = 1,
    SurroundingSpace = 2,
    DotName = 3,
    TooLong = 4,
    Separator = 5,
    ControlCharacter = 6,
    ForbiddenCharacter = 7,
    TrailingDot = 8,
    ReservedName = 9,
}
