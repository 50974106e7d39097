/*
 * Counts outstanding work and lets threads wait for it to drain: Acquire adds one without
 * blocking, and Release removes one and wakes all waiters when the count hits zero.
 */
using System;
using System.Threading;

namespace RALLAVIO.Common
{
	public class SyncEvent : ISync
	{
		protected int m_nCount;
	
		public int Count
		{
			get { return m_nCount; }
		}

		public SyncEvent()
		{
			m_nCount = 0;
		}
		public SyncEvent(int nInitialCount)
		{
			m_nCount = nInitialCount;
		}

		#region ISync Members

		public void Acquire()
		{
			lock(this)
			{
				m_nCount ++;
			}
		}

		public void Release()
		{
			lock(this)
			{
				if(m_nCount > 0)
				{
					if(--m_nCount == 0)
					{
						Monitor.PulseAll(this);
					}
				}
			}
		}

		#endregion

		
		public void Wait()
		{
			lock(this)
			{
				// A single wait, not a loop; the timed overloads return on timeout without telling
				// whether the count reached zero.
				if(m_nCount > 0)
				{
					Monitor.Wait(this);
				}
			}
		}
		public void Wait(int nTimeout)
		{
			lock(this)
			{
				if(m_nCount > 0)
				{
					Monitor.Wait(this,nTimeout);
				}
			}
		}
		public void Wait(TimeSpan timeout)
		{
			lock(this)
			{
				if(m_nCount > 0)
				{
					Monitor.Wait(this,timeout);
				}
			}
		}

	}
}
