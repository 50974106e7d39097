using RALLAVIO.Common;
using System;
using System.Threading;

namespace RALLAVIO.Logging
{
	public class LogTargetBase
	{
		protected Mutex m_Access = null;
		public LogTargetBase()
		{
		}

		/// <summary>
		/// Closes any mutex already held before replacing it, so calling this again does not leak
		/// the old handle. A null or empty name gives an unnamed mutex local to this process.
		/// </summary>
		protected void CreateMutex(string sName)
		{
			if(m_Access != null)
			{
				m_Access.Close();
			}
			m_Access = new Mutex(false, sName);
			if(m_Access == null)
			{
				throw new Exception("Could not create an object of System.Threading.Mutex");
			}
		}

		/// <summary>
		/// Waits for the mutex. One left by a process that ended while holding it is taken all
		/// the same, so the caller's release still follows.
		/// </summary>
		protected void WaitForMutex()
		{
			try
			{
				m_Access.WaitOne();
			}
			catch(AbandonedMutexException)
			{
			}
		}


	}
}
