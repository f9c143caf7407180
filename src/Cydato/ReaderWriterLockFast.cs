using System.Threading;

namespace Cydato
{
	/// <summary>
	/// A faster version of ReaderWriterLock which supports only two operations, ReadLock() and WriteLock().
	/// However to avoid the need for unnecessary writes it also allows you to 
	/// ChangeReadToWriteLock() "Upgrade" from a ReadLock() to a WriteLock().
	/// It is assumed that an upgraded read lock will be Unlocked with WriteUnlock(), and it will take the
	/// same amount of time as an exclusive write lock.
	///
	/// There are deliberately no timeouts.
	///
	/// Locks can be recursive, so if you do multiple WriteLock()s in the same thread then you need to 
	/// do an equal number of WriteUnlocks.
	/// </summary>
	public class ReaderWriterLockFast
	{
		// the lock may be in readlock, writepending, or writelock states.
		// readlock state has readercount>0, writepending==false.
		// writepending has readercount>=0, writepending==true.
		// if it's writepending then it will be in readlock mode until all readers have exited.
		// writelock has readercount==0, writepending==true.
		// unlocked has readercount==0, writepending==false

		private volatile bool writepending; // if there is a writer queued
		private volatile int readercount; // the number of readers holding the lock
		/// <summary>
		/// 0 means free and 1 means held. It is taken by Interlocked.Exchange and released by a
		/// plain volatile write of 0.
		/// </summary>
		private volatile int mainlock; // CAS spin lock variable
		private volatile int writewaitwaiters; // the number of writers blocking on the writewait monitor
		private readonly object writewait = new object();
		private int writerthread; // managed thread id of the write lock holder, 0 if none
		private int writerecursion; // extra WriteLock() calls made by the holder

		public ReaderWriterLockFast()
		{
		}

		/// <summary>
		/// Spins with growing SpinWait rounds, then sleeps 2, 4, 8 and so on up to 128 ms between
		/// rounds. It is not re-entrant: a thread already holding mainlock waits here forever.
		/// </summary>
		void EnterMainLock()
		{
			if (Interlocked.Exchange(ref mainlock, 1) == 0)
				return;
			Thread.SpinWait(1);
			int spincount = 1;
			while (true)
			{
				if (Interlocked.Exchange(ref mainlock, 1) == 0)
					return;
				Thread.SpinWait(1);
				if (Interlocked.Exchange(ref mainlock, 1) == 0)
					return;
				Thread.SpinWait(2);
				if (Interlocked.Exchange(ref mainlock, 1) == 0)
					return;
				Thread.SpinWait(4);
				if (Interlocked.Exchange(ref mainlock, 1) == 0)
					return;
				Thread.SpinWait(8);
				if (Interlocked.Exchange(ref mainlock, 1) == 0)
					return;
				Thread.SpinWait(16);
				if (Interlocked.Exchange(ref mainlock, 1) == 0)
					return;
				// spinning is useless, are we deadlocked?
				spincount *= 2;
				if (spincount > 128)
					spincount = 128;
				Thread.Sleep(spincount);
			}
		}

		/// <summary>
		/// Obtain a ReadLock
		/// ReadLocks are recursive, but may be blocked by WriteLock.
		/// </summary>
		public void ReadLock()
		{
			EnterMainLock();
			if (!writepending)
			{
				readercount++;
				mainlock = 0;
				return;
			}
			// writepending, go load up the writewait lock with our monitor
			Monitor.Enter(writewait);
			writewaitwaiters++;
			mainlock=0;
			// After waking, the whole acquisition is retried, because another writer may already
			// have set writepending again.
			Monitor.Wait(writewait);
			writewaitwaiters--;
			Monitor.Exit(writewait);
			// now that we've exited the wait we should have the lock
			ReadLock();
		}

		/// <summary>
		/// Release a ReadLock
		/// </summary>
		public void ReadUnlock()
		{
			EnterMainLock();
			try
			{
				readercount--;
			}
			finally
			{
				mainlock = 0;			
			}
		}

		/// <summary>
		/// Obtain a WriteLock
		/// WriteLocks are recursive, but will block until all ReadLock() are unlocked.
		/// </summary>
		public void WriteLock()
		{
			EnterMainLock();
			if (writerthread == Thread.CurrentThread.ManagedThreadId)
			{
				writerecursion++;
				mainlock = 0;
				return;
			}
			WriteLockHoldingMainLock();
		}

		/// <summary>
		/// Release a WriteLock
		/// </summary>
		public void WriteUnlock()
		{
			EnterMainLock();
			if (writerecursion > 0)
			{
				writerecursion--;
				mainlock = 0;
				return;
			}
			writerthread = 0;
			writepending = false;
			if (writewaitwaiters > 0)
			{
				// there are waiters to wake, grab the writewait monitor
				Monitor.Enter(writewait);
				mainlock = 0;
				Monitor.PulseAll(writewait);
				Monitor.Exit(writewait);
			}
			else
			{
				mainlock = 0;
			}
		}
		
		/// <summary>
		/// Immediately convert from a ReadLock to a WriteLock.
		/// You should provide a matching WriteUnlock() it as if you had used WriteLock() (so we don't actually have
		/// to track ReadLock recursion)
		/// </summary>
		public void ChangeReadToWriteLock()
		{
			EnterMainLock();
			// The caller's own read is dropped first, otherwise the wait for readers below would
			// wait on this thread.
			readercount--;
			WriteLockHoldingMainLock();
		}

		/// <summary>
		/// The caller must hold mainlock. It first claims writepending, then waits for readercount
		/// to reach zero, releasing mainlock around every pause so readers can still unlock. The
		/// pauses are SpinWait 2, 4, 8, 16, 32, then sleeps doubling to a 128 ms cap.
		/// </summary>
		private void WriteLockHoldingMainLock()
		{
			int spincount = 1;
			int sleepcount = 1;
			// get write pend
			while (true)
			{
				if (writepending)
				{
					// ugh, there's another thread here already
					mainlock = 0;
					if (spincount > 16)
					{
						// sleep
						sleepcount *= 2;
						if (sleepcount > 128)
							sleepcount = 128;
						Thread.Sleep(sleepcount);
					}
					else
					{
						// spin
						spincount *= 2;
						Thread.SpinWait(spincount);
					}
					EnterMainLock();
				}
				else
				{
					// From here on, new ReadLock callers block on writewait, so readercount can
					// only fall.
					writepending = true; // blocks new ReadLocks() while we wait
					break;
				}
			}
			// wait for readers to clear
			spincount = 1;
			sleepcount = 1;
			while (true)
			{
				if (readercount > 0)
				{
					// ugh, there's another thread here already
					mainlock = 0;
					if (spincount > 16)
					{
						// sleep
						sleepcount *= 2;
						if (sleepcount > 128)
							sleepcount = 128;
						Thread.Sleep(sleepcount);
					}
					else
					{
						// spin
						spincount *= 2;
						Thread.SpinWait(spincount);
					}
					EnterMainLock();
				}
				else
				{
					break;
				}
			}
			// Leaves writepending true with no readers, which is the write-locked state.
			writerthread = Thread.CurrentThread.ManagedThreadId;
			mainlock = 0;
		}
	}
}
