/*
 * Two counting-semaphore wrappers. SemaphoreLock.EventLock wraps a .NET Semaphore for using blocks
 * and tracks how many counts it holds, so it never releases more than it took. Semaphore
 * implements ISync directly on the Win32 semaphore API through P/Invoke. Its constructors create a
 * semaphore whose initial count equals its maximum, Acquire waits for one count, and Release hands
 * back every count this instance holds at once. Close releases any held counts before closing the
 * handle.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Waits on the semaphore on construction by default and releases one count it holds on
	/// dispose, for use in using blocks.
	/// </summary>
	public class SemaphoreLock
	{
		public class EventLock : IDisposable
		{
			protected System.Threading.Semaphore sync;
			/// <summary>
			/// Counts successful waits not yet released; Unlock does nothing once this reaches
			/// zero, so a second Dispose does not release extra counts.
			/// </summary>
			protected int held;

			public EventLock(System.Threading.Semaphore sync)
			{
				this.sync = sync;
				Lock();
			}

			public EventLock(System.Threading.Semaphore sync, bool lockInitially)
			{
				this.sync = sync;
				if(lockInitially)
					Lock();
			}

			public void Lock()
			{
				if(sync != null)
				{
					sync.WaitOne();
					held++;
				}
			}

			public void Unlock()
			{
				if(sync != null && held > 0)
				{
					sync.Release();
					held--;
				}
			}

			#region IDisposable Members

			public void Dispose()
			{
				Unlock();
			}

			#endregion
		}
	}

	public class Semaphore : ISync, IDisposable
	{
		/// <summary>
		/// Raw kernel32 declarations; handles are passed as int, and 0 from CreateSemaphore means
		/// failure.
		/// </summary>
		public abstract class WindowsSemaphore
		{
			protected WindowsSemaphore(){}

			[DllImport("kernel32.dll")]
			public static extern int CreateSemaphore(
			  int pSecurityAttributes,
			  int nInitialCount,
			  int nMaximumCount,
			  string sName
			);

			public abstract class OpenSemaphoreRights
			{
				protected OpenSemaphoreRights(){}
				public const int SEMAPHORE_ALL_ACCESS = 0x1F0003; 
				public const int SEMAPHORE_MODIFY_STATE = 0x00000002;
			}

			[DllImport("kernel32.dll")]
			public static extern int OpenSemaphore(
			  int nDesiredAccess,
			  bool bInheritHandle,
			  string sName
			);

			[DllImport("kernel32.dll")]
			public static extern int ReleaseSemaphore(
				int handle,
				int nReleaseCount,
				out long nPrevCount
			);

			[DllImport("kernel32.dll")]
			public static extern int CloseHandle(
			  int handle
			);

			[DllImport("kernel32.dll")]
			public static extern int WaitForSingleObject(
			  int handle,
			  uint nTimeoutMsec
			);
			public abstract class WaitReturn
			{
				protected WaitReturn(){}

				public const long WAIT_ABANDONED = (0x00000080);  
				public const long WAIT_OBJECT_0  = (0x00000000);  
				public const long WAIT_TIMEOUT   = (0x00000102);  
			}
			public const uint INFINITE = 0xFFFFFFFF; 
		}

		protected int m_handle;
		protected int m_nAcquireCount;

		public Semaphore(int nMaxCount)
		{
			// Initial count equals the maximum, so every count starts free and an unnamed
			// semaphore is private to this instance.
			m_handle = WindowsSemaphore.CreateSemaphore(0,nMaxCount,nMaxCount,null);
			if(m_handle == 0)
				throw new Exception("Semaphore creation failed.");
		}
		public Semaphore(int nMaxCount,string sName)
		{
			// With a name, Windows opens an existing semaphore of that name instead of creating
			// one, and its current count is kept.
			m_handle = WindowsSemaphore.CreateSemaphore(0,nMaxCount,nMaxCount,sName);
			if(m_handle == 0)
				throw new Exception("Semaphore '" + sName + "' creation failed.");
		}
		public Semaphore(int nMaxCount,bool bAcquire)
		{
			m_handle = WindowsSemaphore.CreateSemaphore(0,nMaxCount,nMaxCount,null);
			if(m_handle == 0)
				throw new Exception("Semaphore creation failed.");
			if(bAcquire)
				Acquire();
		}
		public Semaphore(int nMaxCount,string sName,bool bAcquire)
		{
			m_handle = WindowsSemaphore.CreateSemaphore(0,nMaxCount,nMaxCount,sName);
			if(m_handle == 0)
				throw new Exception("Semaphore '" + sName + "' creation failed.");
			if(bAcquire)
				Acquire();
		}

		public void Acquire()
		{
			if(m_handle == 0)
				throw new Exception("Semaphore handle is not open");

			// Blocks with no time limit; only WAIT_OBJECT_0 counts as acquired, and any other
			// result throws.
			int waitResult = WindowsSemaphore.WaitForSingleObject(m_handle,WindowsSemaphore.INFINITE);

			if(waitResult == WindowsSemaphore.WaitReturn.WAIT_OBJECT_0)
			{
				m_nAcquireCount ++;
				return;
			}
			else if(waitResult == WindowsSemaphore.WaitReturn.WAIT_TIMEOUT)
				throw new Exception("The semaphore was not acquired - timeout expired");
			throw new Exception("The semaphore was not acquired - unknown error");
		}
		public void Release()
		{
			if(m_handle == 0)
				throw new Exception("Semaphore handle is not open");

			if(m_nAcquireCount > 0){
			long nIgnore;
			// Releases all held counts in one call, e.g. after three Acquire calls one Release
			// returns three; a zero result means Windows refused, as when the count would pass its
			// maximum.
			int iReturn = WindowsSemaphore.ReleaseSemaphore(m_handle,m_nAcquireCount,out nIgnore);
			if(iReturn == 0)
				throw new Exception("Releasing semaphore failed");
			m_nAcquireCount = 0;
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			this.Close();
		}

		#endregion

		public void Close()
		{
			// Zeroing the handle afterwards makes repeat Close calls no-ops and makes Acquire or
			// Release throw.
			if(m_handle != 0)
			{
				if(m_nAcquireCount > 0)
					Release();
				WindowsSemaphore.CloseHandle(m_handle);
				m_handle = 0;
			}

		}
	}
}
