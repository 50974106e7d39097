/*
 * In-process counting semaphore built on Monitor: Acquire blocks while the count is at its
 * maximum, and Release lowers the count and wakes every waiter.
 */
using System.Threading;

namespace RALLAVIO.Common
{
	public class SyncCount : ISync
	{
		protected int m_nMaxCount;
		protected int m_nCurrentCount;

		public SyncCount(int nMaxCount)
		{
			m_nMaxCount = nMaxCount;
			m_nCurrentCount = 0;
		}

		public SyncCount(int nMaxCount,int nInitialCount)
		{
			m_nMaxCount = nMaxCount;
			m_nCurrentCount = nInitialCount;
		}

		#region ISync Members

		public void Acquire()
		{
			lock(this)
			{
				// A loop, because PulseAll wakes all waiters and only some of them may find room.
				while(m_nCurrentCount >= m_nMaxCount)
					Monitor.Wait(this);
				m_nCurrentCount ++;
			}
		}

		public void Release()
		{
			lock(this)
			{
				m_nCurrentCount--;
				Monitor.PulseAll(this);
			}
		}

		#endregion
	}
}
