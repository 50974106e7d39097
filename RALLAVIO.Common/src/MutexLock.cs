/*
 * Wraps a named Mutex, created unowned, as a lock that can be taken in a constructor and released
 * by Dispose, so it fits a using block.
 */
using System;
using System.Threading;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Current Process Wide system mutex lock
	/// </summary>
	public class MutexLock : ISyncLock, IDisposable
	{
		public string Name;
		public Mutex mutex;
		/// <summary>
		/// Tracks whether this object holds the mutex, so repeated Acquire calls wait only once and
		/// Release calls ReleaseMutex only when it is held.
		/// </summary>
		protected bool m_bAcquired = false;

		public MutexLock(string sName)
		{
			Name = sName;
			mutex = new Mutex(false, sName);
		}

		public MutexLock(string sName, bool bAcquireLock)
		{
			Name = sName;
			mutex = new Mutex(false, sName);

			if (bAcquireLock)
			{
				Acquire();
			}
		}

		public MutexLock(string sName, bool bAcquireLock, TimeSpan timeout)
		{
			Name = sName;
			mutex = new Mutex(false, sName);

			if (bAcquireLock)
			{
				Acquire(timeout);
				if (!m_bAcquired)
					throw new Exception("The mutex '" + sName + "' was not acquired - timeout expired");
			}
		}


		public void Acquire()
		{
			if (!m_bAcquired)
			{
				mutex.WaitOne();
				m_bAcquired = true;
			}
		}

		public void Acquire(int nTimeoutMsec)
		{
			Acquire(TimeSpan.FromMilliseconds(nTimeoutMsec));
		}

		public void Acquire(TimeSpan timeout)
		{
			if (!m_bAcquired)
			{
                // On timeout WaitOne returns false and the flag stays unset; the timeout
                // constructor then throws.
                m_bAcquired = mutex.WaitOne(timeout, true);
			}
		}

		public void Release()
		{
			if (m_bAcquired)
			{
				mutex.ReleaseMutex();
				m_bAcquired = false;
			}
		}

		public void Dispose()
		{
			Release();
		}
	}
}
