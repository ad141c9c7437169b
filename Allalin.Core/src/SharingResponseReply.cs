/*
 * Pairs a response outcome with the permissions it carries.
 */
namespace Allalin.Core;

public sealed record SharingResponseReply(
    SharingResponseOutcome Outcome,
    SharingPermissions Permissions);
