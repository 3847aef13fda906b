namespace MiriTo.Service
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// A monotonic counter a GET /events request can park on until something — a
	/// run starting or finishing, a follow reacting — bumps it.
	///
	/// This is the whole long-poll machinery, and it is kept free of HTTP so it can
	/// be proved without a socket: the stream's shutdown path rests on one property,
	/// that WaitAsync returns the moment its token is cancelled rather than after
	/// its timeout. A handler written as Task.Delay(timeout) fails that — SIGTERM
	/// then waits out every open stream — so the wait is a CancellationToken throughout,
	/// and the tests hold this class to it.
	///
	/// Callers compare the value WaitAsync returns against what they last saw; a
	/// value unchanged from since the deadline is the client's cue to re-wait, not
	/// an event to act on.
	/// </summary>
	public sealed class ChangeSignal
	{
		private long _revision;
		private readonly List<TaskCompletionSource<long>> _waiters = new();
		private readonly object _gate = new();

		public long Revision => Interlocked.Read(ref _revision);

		/// <summary>
		/// Waiters not yet released. Exposed for tests, which need to see a parked
		/// request register itself rather than infer it from timing.
		/// </summary>
		public int WaiterCount
		{
			get { lock (_gate) return _waiters.Count; }
		}

		/// <summary>
		/// Advances the counter and wakes everything parked on it. Safe to call when
		/// nothing is waiting, which is the common case.
		/// </summary>
		public void Bump()
		{
			List<TaskCompletionSource<long>> woken;
			long value;
			lock (_gate)
			{
				// Incrementing and copying the waiters under one lock means a waiter registered
				// after this point will see the new value in WaitAsync's check instead of missing
				// it.
				value = Interlocked.Increment(ref _revision);
				woken = new List<TaskCompletionSource<long>>(_waiters);
				_waiters.Clear();
			}
			foreach (var waiter in woken)
			{
				// Results are set outside the lock. TrySetResult tolerates a waiter already
				// released by its own timeout or cancellation.
				waiter.TrySetResult(value);
			}
		}

		/// <summary>
		/// Returns as soon as the counter moves past <paramref name="since"/>, the
		/// timeout elapses, or the request goes away.
		///
		/// Registering under the same lock Bump takes is what makes this race-free: a
		/// Bump that lands between the caller's last read and this registration would
		/// otherwise be waited out for the whole timeout.
		/// </summary>
		public async Task<long> WaitAsync(long since, TimeSpan timeout, CancellationToken ct)
		{
			// Continuations run asynchronously so Bump's loop never runs a caller's continuation
			// inline on its own thread.
			var waiter = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
			lock (_gate)
			{
				// Checking under the gate means a Bump either happened before this check and
				// returns at once, or happens after registration and wakes this waiter.
				if (Revision > since)
				{
					return Revision;
				}
				_waiters.Add(waiter);
			}

			using var timer = new CancellationTokenSource(timeout);
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, ct);
			try
			{
				// Timeout and cancellation complete the waiter with the current revision rather
				// than throwing, so a caller whose request goes away gets back a value equal to
				// since, or higher if a Bump raced in.
				using (linked.Token.Register(() => waiter.TrySetResult(Revision)))
				{
					return await waiter.Task.ConfigureAwait(false);
				}
			}
			finally
			{
				// Only this waiter is taken off the list. Bump may already have
				// emptied it, and another caller may be parked behind this one.
				lock (_gate)
				{
					_waiters.Remove(waiter);
				}
			}
		}
	}
}
