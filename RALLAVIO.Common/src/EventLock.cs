/*
 * Scoped lock over an EventWaitHandle. Constructing it waits on the handle unless told not to, and
 * Dispose or Unlock sets the handle; a null handle makes both do nothing.
 */
using System;
using System.Threading;

namespace RALLAVIO.Common
{
	public class EventLock : IDisposable
	{
		protected EventWaitHandle sync;

		public EventLock(EventWaitHandle sync)
		{
			this.sync = sync;
			Lock();
		}

		public EventLock(EventWaitHandle sync, bool lockInitially)
		{
			this.sync = sync;
			if(lockInitially)
				Lock();
		}

		public void Lock()
		{
			if(sync != null)
				sync.WaitOne();
		}

		public void Unlock()
		{
			if(sync != null)
				sync.Set();
		}

		#region IDisposable Members

		public void Dispose()
		{
			Unlock();
		}

		#endregion
	}
}
