/*
 * Scoped acquire for any ISync: the constructor acquires unless bLock is false, Dispose or Unlock
 * releases, and a null sync turns both into no-ops.
 */
using System;

namespace RALLAVIO.Common
{
	public class SyncLock : IDisposable
	{
		protected ISync m_sync;

		public SyncLock(ISync sync)
		{
			m_sync = sync;
			Lock();
		}

		public SyncLock(ISync sync,bool bLock)
		{
			m_sync = sync;
			if(bLock)
				Lock();
		}

		public void Lock()
		{
			if(m_sync != null)
				m_sync.Acquire();
		}

		public void Unlock()
		{
			if(m_sync != null)
				m_sync.Release();
		}

		#region IDisposable Members

		public void Dispose()
		{
			Unlock();
		}

		#endregion
	}
}
