namespace Allalin.Providers;

/// <summary>
/// One operation's clock: its caller's token composed with a per-call timeout
/// that can be re-armed between the steps an operation drives.
/// </summary>
/// <remarks>
/// The composed token is what an armed call receives, so an expired deadline
/// cancels that call through the same path the caller's own cancellation takes.
/// </remarks>
internal sealed class SftpDeadline : IDisposable
{
	private readonly CancellationToken _caller;
	private readonly CancellationTokenSource _source;
	/// <summary>
	/// Infinite until the first Arm, so ArmedFor reports no limit for an operation that never
	/// armed.
	/// </summary>
	private TimeSpan _armedFor = System.Threading.Timeout.InfiniteTimeSpan;

	public SftpDeadline(CancellationToken caller)
	{
		_caller = caller;
		// Linked, so the caller's cancellation also cancels Token. Disposing this source never
		// cancels the caller's token.
		_source = CancellationTokenSource.CreateLinkedTokenSource(caller);
	}

	/// <summary>
	/// The token the armed call observes: the caller's token, plus this
	/// operation's clock once one is armed.
	/// </summary>
	public CancellationToken Token => _source.Token;

	/// <summary>
	/// Whether <see cref="Token"/> was cancelled by an armed deadline rather
	/// than by the caller's own token. The distinction is what makes the
	/// caller's cancellation surface unchanged while only a fired deadline
	/// becomes an <see cref="SftpOperationTimeoutException"/>.
	/// </summary>
	public bool Expired => _source.IsCancellationRequested && !_caller.IsCancellationRequested;

	/// <summary>The limit the clock was last armed for; <see cref="Timeout.InfiniteTimeSpan"/> until armed.</summary>
	public TimeSpan ArmedFor => _armedFor;

	/// <summary>
	/// Arms this operation's clock at <paramref name="limit"/>. Re-arming
	/// restarts the clock, so a fresh call gets a fresh limit.
	/// </summary>
	public void Arm(TimeSpan limit)
	{
		// Recorded before CancelAfter, so ArmedFor reflects the request even when the source is
		// already disposed.
		_armedFor = limit;
		try
		{
			_source.CancelAfter(limit);
		}
		catch (ObjectDisposedException)
		{
			// Already disposed; there is nothing left to time.
		}
	}

	/// <summary>
	/// Stops the clock, so time spent in local work between calls is never
	/// charged to a transport call. A clock already fired stays fired.
	/// </summary>
	public void Disarm()
	{
		try
		{
			// The guard leaves a fired clock alone, so Token stays cancelled and Expired stays
			// true after a timeout.
			if (!_source.IsCancellationRequested)
			{
				_source.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
			}
		}
		catch (ObjectDisposedException)
		{
		}
	}

	/// <summary>
	/// Waits for <paramref name="operation"/> under a fresh clock of
	/// <paramref name="limit"/>.
	/// </summary>
	/// <typeparam name="T">The operation's result type.</typeparam>
	/// <param name="limit">The clock's length for this wait.</param>
	/// <param name="waitingFor">What the wait is for, in a noun phrase; it
	/// goes into the timeout's message.</param>
	/// <param name="operation">The transport call, handed the composed token;
	/// a cancellation by the caller's own token surfaces unwrapped.</param>
	/// <param name="abandon">Receives the pending task when the wait is
	/// cancelled before it completes, so a call that faults or completes after
	/// cancellation can still be observed.</param>
	/// <returns>The operation's result, once it completes in time.</returns>
	public async Task<T> WaitAsync<T>(
		TimeSpan limit,
		string waitingFor,
		Func<CancellationToken, Task<T>> operation,
		Action<Task> abandon)
	{
		// Armed before the call starts, so time the call spends setting itself up counts against
		// the limit.
		Arm(limit);
		Task<T> pending;
		try
		{
			// Token is read after Arm, so the call receives the composed token with this wait's
			// clock running.
			pending = operation(Token);
		}
		catch (Exception ex)
		{
			// A throw before the task exists surfaces the same way a faulted
			// task would.
			pending = Task.FromException<T>(ex);
		}
		try
		{
			// The wait ends the moment the composed token fires, even when the
			// call itself does not observe the token.
			var result = await pending.WaitAsync(Token).ConfigureAwait(false);
			// Disarmed only on success. On the cancellation path the clock has already fired or
			// the caller cancelled.
			Disarm();
			return result;
		}
		catch (OperationCanceledException) when (Token.IsCancellationRequested)
		{
			// A task that already finished needs no observer. Only a task still running is handed
			// to abandon.
			if (!pending.IsCompleted)
			{
				abandon(pending);
			}
			// Checked after abandon, so the pending task is handed off whether the deadline or the
			// caller ended the wait.
			if (Expired)
			{
				throw new SftpOperationTimeoutException(waitingFor, limit);
			}
			// The caller's own cancellation is rethrown unchanged, not wrapped as a timeout.
			throw;
		}
	}

	/// <summary>
	/// Waits for an operation that returns no value under a fresh clock of
	/// <paramref name="limit"/>, as the typed overload does.
	/// </summary>
	public async Task WaitAsync(
		TimeSpan limit,
		string waitingFor,
		Func<CancellationToken, Task> operation,
		Action<Task> abandon)
	{
		// The bool is a placeholder result that is discarded, so both overloads share one timing
		// path.
		await WaitAsync<bool>(limit, waitingFor, async token =>
		{
			await operation(token).ConfigureAwait(false);
			return true;
		}, abandon).ConfigureAwait(false);
	}

	public void Dispose() => _source.Dispose();
}
