/*
 * Describes a mount attempt: success may carry a process id, while failure carries only a problem
 * message.
 */
namespace Allalin.UI.Drives;

public sealed record DriveMountOutcome(
    bool Mounted,
    int? ProcessId,
    string? Problem)
{
    public static DriveMountOutcome Success(int? processId = null)
        => new(true, processId, null);

    public static DriveMountOutcome Failure(string problem)
        => new(false, null, problem);
}
