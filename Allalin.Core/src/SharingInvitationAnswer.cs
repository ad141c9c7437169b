namespace Allalin.Core;

/// <summary>
/// A device's answer to an invitation. It travels as one byte, and zero is no answer, so a blank
/// byte is never read as one.
/// </summary>
public enum SharingInvitationAnswer : byte
{
    Accepted = 1,
    Declined = 2,
}
