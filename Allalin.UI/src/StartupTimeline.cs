using System.Diagnostics;
using System.Globalization;
using System.Text;
using Serilog;

namespace Allalin.UI;

/// <summary>
/// How long each phase of app start-up took, logged once when the main window is first shown.
///
/// Times are milliseconds since the process started: the gap before this class was first used,
/// read from the process's own start time, plus a <see cref="Stopwatch"/> started with this class.
/// Each phase is logged with its time and its duration since the previous mark, both printed with
/// <c>F0</c> — <c>1247 (+41)</c> reads as "this phase took 41 ms and ended 1247 ms into the process".
/// </summary>
internal static class StartupTimeline
{
	/// <summary>
	/// Guards Marks, since phases may be marked from more than one thread while start-up runs.
	/// </summary>
	private static readonly object Sync = new();
	private static readonly List<(string Phase, double AtMilliseconds)> Marks = [];
	private static readonly Stopwatch SinceMain = Stopwatch.StartNew();
	/// <summary>
	/// Initialised after SinceMain, so the gap before main is measured close to the moment the
	/// stopwatch starts.
	/// </summary>
	private static readonly double ProcessStartedBeforeMain = MeasureProcessStart();
	private static int _reported;

	/// <summary>Milliseconds since the process started — the number the user waits on.</summary>
	public static double ElapsedMilliseconds => ProcessStartedBeforeMain + SinceMain.Elapsed.TotalMilliseconds;

	public static void Mark(string phase)
	{
		lock (Sync)
		{
			Marks.Add((phase, ElapsedMilliseconds));
		}
	}

	private static double MeasureProcessStart()
	{
		try
		{
			using var current = Process.GetCurrentProcess();
			// Local time on both sides, so the difference is not shifted by the time zone.
			var millisecondsBeforeMain = (DateTime.Now - current.StartTime).TotalMilliseconds;
			// A gap outside 0 to 60 seconds is treated as unreliable and dropped, so times fall
			// back to counting from this class's first use.
			return millisecondsBeforeMain > 0 && millisecondsBeforeMain < 60_000 ? millisecondsBeforeMain : 0;
		}
		catch (Exception)
		{
			// Reading the process start time can fail on some platforms; start-up must not fail
			// over a timing log.
			return 0;
		}
	}

	internal static string Describe()
	{
		lock (Sync)
		{
			var describe = new StringBuilder();
			// The first phase's duration is counted from zero, so its "+" equals its own time.
			var previous = 0d;
			foreach (var (phase, at) in Marks)
			{
				if (describe.Length > 0)
				{
					describe.Append(", ");
				}

				describe.Append(phase)
					.Append(' ').Append(at.ToString("F0", CultureInfo.InvariantCulture))
					.Append(" (+").Append((at - previous).ToString("F0", CultureInfo.InvariantCulture)).Append(')');
				previous = at;
			}

			return describe.ToString();
		}
	}

	/// <summary>
	/// Marks <paramref name="finalPhase"/> and logs the timeline, only on the first call (the
	/// moment the main window is shown). Calling it again only adds the mark.
	/// </summary>
	public static void Report(string finalPhase)
	{
		Mark(finalPhase);
		// Only the first caller logs; a second window shown later adds its mark and nothing more.
		if (Interlocked.Exchange(ref _reported, 1) != 0)
		{
			return;
		}

		Log.Information("Startup timeline (ms since the process started): {Timeline}", Describe());
	}
}
