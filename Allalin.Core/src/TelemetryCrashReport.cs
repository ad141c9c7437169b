using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Allalin.Core;

/// <summary>
/// One crash, reduced to what can be sent about it without sending the machine along with it.
///
/// No <see cref="Exception.Message"/> is kept: a message can hold a file name or a path as readily as
/// anything else. What survives a crash report is which <i>types</i> of exception were involved and the
/// stack frames they were raised from, without file or line information.
///
/// Depth is bounded in both directions: <see cref="ExceptionChainLimit"/> exception types and
/// <see cref="FrameLimit"/> frames. A runaway recursion or a deep AggregateException tree must not be
/// able to produce a report too large to be worth sending, nor to turn one crash into minutes of work.
/// </summary>
public sealed class TelemetryCrashReport
{
    /// <summary>
    /// The most exception types one report lists. Far past anything a real crash nests to - this is a
    /// ceiling against a runaway chain, not a cost to keep small.
    /// </summary>
    public const int ExceptionChainLimit = 8;

    /// <summary>
    /// The most frames one report carries. A few dozen cover a crash anywhere this product could have
    /// produced one, and keep a runaway recursion's report the same size as an ordinary one's - see
    /// <see cref="ExceptionChainLimit"/>.
    /// </summary>
    public const int FrameLimit = 64;

    private TelemetryCrashReport(
        IReadOnlyList<string> exceptionTypes,
        IReadOnlyList<TelemetryStackFrame> frames,
        bool wasChainTruncated,
        bool wereFramesTruncated)
    {
        ExceptionTypes = exceptionTypes;
        Frames = frames;
        WasChainTruncated = wasChainTruncated;
        WereFramesTruncated = wereFramesTruncated;
    }

    /// <summary>
    /// Outermost first.
    /// </summary>
    public IReadOnlyList<string> ExceptionTypes { get; }

    public IReadOnlyList<TelemetryStackFrame> Frames { get; }

    /// <summary>True if the chain had more types than <see cref="ExceptionChainLimit"/> and was cut off.</summary>
    public bool WasChainTruncated { get; }

    public bool WereFramesTruncated { get; }

    /// <summary>
    /// Reduces a live exception to exception type names and stack frames only - no
    /// <see cref="Exception.Message"/> and no file/line location.
    /// </summary>
    /// <remarks>
    /// Walks <see cref="Exception.InnerException"/> and, for an <see cref="AggregateException"/>, the
    /// inner exceptions of its <see cref="AggregateException.Flatten"/>ed form, outermost first, until
    /// <see cref="ExceptionChainLimit"/> types have been listed.
    /// </remarks>
    public static TelemetryCrashReport FromException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Breadth-first over the exception tree. A queue lists an aggregate's siblings before
        // their own inner exceptions.
        var types = new List<string>();
        var frames = new List<TelemetryStackFrame>();
        var pending = new Queue<Exception>();
        var framesCut = false;

        pending.Enqueue(exception);
        // Stops at 8 types, even if exceptions are still waiting in the queue.
        while (pending.Count > 0 && types.Count < ExceptionChainLimit)
        {
            var current = pending.Dequeue();

            // Uses the type name only, never the message.
            types.Add(TelemetryStackFrame.SanitizeMember(current.GetType().FullName));

            // Stacks share one frame budget of 64, so a deep first stack can leave later
            // exceptions with no frames.
            if (!CollectFrames(current, frames))
            {
                framesCut = true;
            }

            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    pending.Enqueue(inner);
                }
            }
            else if (current.InnerException is { } inner)
            {
                pending.Enqueue(inner);
            }
        }

        // Truncation means exceptions were still waiting. A chain of exactly 8 types reports
        // false.
        return new TelemetryCrashReport(types, frames, wasChainTruncated: pending.Count > 0, wereFramesTruncated: framesCut);
    }

    /// <summary>
    /// Adds <paramref name="exception"/>'s frames to <paramref name="frames"/>, as far as
    /// <see cref="FrameLimit"/> reaches. Returns false only if the limit was hit partway through this
    /// exception's own stack.
    /// </summary>
    private static bool CollectFrames(Exception exception, List<TelemetryStackFrame> frames)
    {
        foreach (var frame in new StackTrace(exception, fNeedFileInfo: false).GetFrames())
        {
            // Checked before each add, so a stack that fits exactly still returns true.
            if (frames.Count >= FrameLimit)
            {
                return false;
            }

            var method = frame.GetMethod(); // null for a frame with no method information.

            frames.Add(
                TelemetryStackFrame.Create(
                    declaringType: method?.DeclaringType?.FullName,
                    method: method?.Name,
                    ilOffset: frame.GetILOffset()));
        }

        return true;
    }

    /// <summary>
    /// Builds a report directly from already-reduced parts - what a caller that produces its own crash
    /// reports uses instead of walking a live exception. Same truncation limits as
    /// <see cref="FromException"/>; <see cref="WasChainTruncated"/>/<see cref="WereFramesTruncated"/> say
    /// whether the parts passed in had to be cut to fit them.
    /// </summary>
    public static TelemetryCrashReport Create(IReadOnlyList<string> exceptionTypes, IReadOnlyList<TelemetryStackFrame> frames)
    {
        ArgumentNullException.ThrowIfNull(exceptionTypes);
        ArgumentNullException.ThrowIfNull(frames);

        if (exceptionTypes.Count == 0)
        {
            throw new ArgumentException("A crash report must name at least one exception type.", nameof(exceptionTypes));
        }

        // Types are sanitised the same way FromException sanitises them, so both routes produce
        // the same names.
        var truncatedTypes = exceptionTypes.Take(ExceptionChainLimit).Select(TelemetryStackFrame.SanitizeMember).ToArray();
        var truncatedFrames = frames.Take(FrameLimit).ToArray();
        return new TelemetryCrashReport(
            truncatedTypes,
            truncatedFrames,
            wasChainTruncated: exceptionTypes.Count > ExceptionChainLimit,
            wereFramesTruncated: frames.Count > FrameLimit);
    }

    public override string ToString()
    {
        return $"TelemetryCrashReport {{ ExceptionTypes = [{string.Join(" <- ", ExceptionTypes)}], " +
            $"Frames = {Frames.Count}{(WereFramesTruncated ? "+" : string.Empty)} }}";
    }
}
