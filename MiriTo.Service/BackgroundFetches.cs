#nullable enable
namespace MiriTo.Service
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using MiriTo.Engine.Pipeline;

	/// <summary>
	/// File listing of a remote machine is a background job your UI polls, never a
	/// blocking call: a dead box hangs SMB and would freeze the window, and three
	/// hung SMB calls at once is how a 16-core box falls over. One fetch per key at
	/// a time, a global cap on concurrent ones, and a timeout that actually
	/// cancels.
	///
	/// Two details the UI depends on. A failed fetch stays in the table long enough
	/// for the axis to read its error — removing it the instant it faulted leaves
	/// the consumer, polling every 1.5s, seeing a Node with no error field where
	/// its auth failure used to be. And a fetch that fails by timing out is told to
	/// the consumer as Timeout, not Failed: "try again" has no cure for an
	/// unreachable box.
	/// </summary>
	public sealed class BackgroundFetches<T>
	{
		/// <summary>
		/// Returned verbatim by every rejection caused by the cap rather than the
		/// fetch: both what GetOrStart throws at the HTTP layer and what the axis
		/// reports as a Node's Error through a channel that lets null mean "keep the
		/// last known error", so it must be real text.
		///
		/// Neither cause is pinned by location: two paths sharing one drive hold
		/// different keys, and one path reaching two machines is two keys against
		/// one machine.
		/// </summary>
		public const string BusyMessage = "Another file list is still being fetched. Try again when it has finished.";

		private readonly int _maxRunning;
		private readonly TimeSpan _timeout;
		private readonly TimeSpan _keepFailed;
		private readonly Func<DateTime> _clock;
		private readonly object _lock = new();
		private readonly Dictionary<string, Fetch> _fetches = new(StringComparer.Ordinal);

		public BackgroundFetches(
			int maxRunning,
			TimeSpan timeout,
			TimeSpan keepFailed,
			Func<DateTime>? clock = null)
		{
			_maxRunning = maxRunning;
			_timeout = timeout;
			_keepFailed = keepFailed;
			_clock = clock ?? (() => DateTime.UtcNow);
		}

		/// <summary>
		/// Entries in the table, failed ones included. GET /browse reports it when it
		/// has to answer an instance busy with every slot occupied, because the
		/// difference between a full table and a drained one decides whether the
		/// client is worth waiting for.
		/// </summary>
		public int Count
		{
			get
			{
				lock (_lock)
				{
					Sweep();
					return _fetches.Count;
				}
			}
		}

		/// <summary>
		/// Returns the fetch already running for <paramref name="key"/> if there is
		/// one, otherwise starts one under a fresh progress object and a deadline.
		/// </summary>
		public Fetch GetOrStart(
			string key,
			Func<RunProgress> newProgress,
			Func<RunProgress, CancellationToken, Task<T>> work)
		{
			lock (_lock)
			{
				Sweep();
				// An entry for the key is returned whether it is still running or has already
				// failed, so a failed key cannot be restarted until Sweep drops it or Forget
				// removes it.
				if (_fetches.TryGetValue(key, out var running))
				{
					return running;
				}

				// Only unfinished tasks count against the cap; failed entries kept for KeepFailed
				// hold no slot. A maxRunning of zero or less rejects every new key.
				var running2 = _fetches.Values.Count(f => !f.Task.IsCompleted);
				if (running2 >= _maxRunning)
				{
					throw new InvalidOperationException(BusyMessage);
				}

				// The deadline starts here, before the work is queued, so time spent waiting for a
				// thread-pool slot counts against the timeout.
				var cts = new CancellationTokenSource(_timeout);
				var progress = newProgress();
				var task = Task.Run(() => work(progress, cts.Token));
				var fetch = new Fetch(task, progress, _timeout);
				_fetches[key] = fetch;
				// The continuation is attached after the entry is stored, and it takes the lock
				// again, so it cannot run its removal before the entry exists even if the task has
				// already finished.
				task.ContinueWith(t =>
				{
					// The work observes cancellation, so a timed-out fetch faults
					// with OperationCanceledException rather than completing as
					// canceled. Either way the deadline is what ended it.
					fetch.TimedOut = t.IsCanceled || (t.IsFaulted && cts.IsCancellationRequested);
					// Disposed only after the task ends, since the work may still be observing the
					// token until then.
					cts.Dispose();
					lock (_lock)
					{
						if (t.IsCompletedSuccessfully)
						{
							// A finished fetch is the cache now; KeepFailed is how
							// long a failure survives, so a success cannot be one.
							Remove(key, fetch);
						}
						else
						{
							// Stamping the failure starts the KeepFailed window; until then a
							// faulted entry is kept indefinitely.
							fetch.FailedUtc = _clock();
						}
					}
				}, TaskScheduler.Default);
				return fetch;
			}
		}

		/// <summary>
		/// The consumer has seen this fetch's outcome and calls it a failure it will
		/// not retry — a mismatched credential, say. Retrying needs the credential
		/// replaced, and replacing it is exactly what makes the server forget, so the
		/// entry does nothing but hold the failure for KeepFailed after a job that has
		/// already done its work. Called by the consumer because only it knows a
		/// failure is final: doing it from the fetch would collapse the KeepFailed
		/// window to zero and put the axis's Error field back where it was.
		/// </summary>
		public void Forget(string key, Fetch fetch)
		{
			lock (_lock)
			{
				Remove(key, fetch);
			}
		}

		private void Remove(string key, Fetch fetch)
		{
			// The reference check keeps a late continuation or Forget for an old fetch from
			// removing a newer fetch stored under the same key.
			if (_fetches.TryGetValue(key, out var current) && ReferenceEquals(current, fetch))
			{
				_fetches.Remove(key);
			}
		}

		/// <summary>
		/// Drops failures older than KeepFailed. Runs under the lock at every access,
		/// so nothing else is needed to keep the table from growing without bound.
		/// </summary>
		private void Sweep()
		{
			var now = _clock();
			// Keys are copied with ToList before removing, since a Dictionary cannot be modified
			// while it is being enumerated. Running fetches have no FailedUtc and are never swept.
			foreach (var key in _fetches
				.Where(p => p.Value.FailedUtc.HasValue && now - p.Value.FailedUtc.GetValueOrDefault() > _keepFailed)
				.Select(p => p.Key)
				.ToList())
			{
				_fetches.Remove(key);
			}
		}

		public sealed class Fetch
		{
			internal Fetch(Task<T> task, RunProgress progress, TimeSpan timeout)
			{
				Task = task;
				Progress = progress;
				Timeout = timeout;
			}

			public Task<T> Task { get; }
			public RunProgress Progress { get; }
			public TimeSpan Timeout { get; }
			public DateTime? FailedUtc { get; internal set; }
			public bool TimedOut { get; internal set; }
		}
	}
}
