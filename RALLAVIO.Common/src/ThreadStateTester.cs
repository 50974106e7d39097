/*
 * Tests a ThreadState value, or a thread's current state, by bit flags: stopped and unstarted
 * check their own bits, waiting checks WaitSleepJoin, and running means neither stopped nor
 * unstarted. Instances store one state and answer the same tests for it; IsAlive uses the running
 * test.
 */
using System.Threading;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Provides instance versions of the static ThreadStateTester tests.
	/// </summary>
	/// <remarks>
	/// Create an instance of ThreadStateTester from the ThreadState property
	/// of the Thread instance you wish to test.
	/// </remarks>
	public class ThreadStateTester
	{
		protected System.Threading.ThreadState m_state = System.Threading.ThreadState.Unstarted;
        
		/// <summary>
		/// The state is a copy taken at construction and does not follow the thread later.
		/// </summary>
		public ThreadStateTester(System.Threading.ThreadState state)
		{
			m_state = state;
		}

		public bool IsRunning
		{
			get { return ThreadStateTester.CheckIfRunning(m_state); }
		}

		public bool IsWaiting
		{
			get { return ThreadStateTester.CheckIfWaiting(m_state); }
		}

		public bool IsAlive
		{
			get { return ThreadStateTester.CheckIfRunning(m_state); }
		}

		public static bool CheckIfRunning(Thread thread)
		{
			return ThreadStateTester.CheckIfRunning(thread.ThreadState);
		}

		public static bool CheckIfRunning(ThreadState state)
		{
			// Running is the zero value, so it cannot be tested as a bit; a WaitSleepJoin or
			// Background state therefore counts as running here.
			return (!ThreadStateTester.CheckIfStopped(state) && !ThreadStateTester.CheckIfUnstarted(state));
		}

		public static bool CheckIfStopped(Thread thread)
		{
			return ThreadStateTester.CheckIfStopped(thread.ThreadState);
		}

		public static bool CheckIfStopped(ThreadState state)
		{
			return ((state & ThreadState.Stopped) != 0);
		}

		public static bool CheckIfUnstarted(Thread thread)
		{
			return ThreadStateTester.CheckIfUnstarted(thread.ThreadState);
		}

		public static bool CheckIfUnstarted(ThreadState state)
		{
			return ((state & ThreadState.Unstarted) != 0);
		}

		public static bool CheckIfWaiting(Thread thread)
		{
			return ThreadStateTester.CheckIfWaiting(thread.ThreadState);
		}

		public static bool CheckIfWaiting(ThreadState state)
		{
			return ((state & ThreadState.WaitSleepJoin) != 0);
		}
	}// class ThreadStateTester
}// namespace RALLAVIO.Common
