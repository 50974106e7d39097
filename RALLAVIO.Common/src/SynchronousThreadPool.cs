/*
 * Runs a fixed number of background workers that each fetch jobs and pass them, with a per-worker
 * context, to ProcessThreadJob. Jobs come from the GetJob handler when one is subscribed,
 * otherwise from an internal queue fed by AddJob and signalled through an auto-reset event. Each
 * worker builds its context through InitializeThreadContext once at start and hands it to
 * ReleaseThreadContext on exit. Exceptions go to ThreadException or collect in
 * UnhandledExceptions. Per-worker idle flags, guarded by the threads list lock, feed IsPoolIdle,
 * WaitWhileBusy and the usage figures.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace RALLAVIO.Common
{
	public class SynchronousThreadPool<JOB_TYPE,THREAD_CONTEXT_TYPE> : IDisposable
	{
		/// <summary>
		/// Set by AddJob when the queue goes from empty to one item; a successful wait clears it,
		/// and GetNextJob sets it again while items remain.
		/// </summary>
		protected EventWaitHandle syncEvent = new AutoResetEvent(false);
		protected string poolName = "Thread Pool";
		protected Queue<JOB_TYPE> jobQueue = new Queue<JOB_TYPE>();
		protected List<Exception> unhandledExceptions = new List<Exception>();
        /// <summary>
        /// AddJob sleeps while the queue holds this many jobs; the default leaves the queue
        /// unbounded.
        /// </summary>
        protected int maxJobQueueLength = int.MaxValue;

		/// <summary>
		/// A ProcessThreadJob handler can throw this to end its own worker without the exception
		/// being reported.
		/// </summary>
		public class ThreadSelfTerminateException : Exception
		{
			public ThreadSelfTerminateException() : base("Thread is self terminating")
			{
			}
		}

		public delegate THREAD_CONTEXT_TYPE InitThreadContextHandler();
		public event InitThreadContextHandler InitializeThreadContext;

		public delegate void ReleaseContextHandler(THREAD_CONTEXT_TYPE context);
		public event ReleaseContextHandler ReleaseThreadContext;

		public delegate void ProcessJobHandler(JOB_TYPE job, THREAD_CONTEXT_TYPE context);
		public event ProcessJobHandler ProcessThreadJob;

		public delegate JOB_TYPE GetJobHandler();
		/// <summary>
		/// When subscribed, this replaces the internal queue; workers call it back to back with no
		/// sleep, so any waiting is up to the handler, and a null result means no job.
		/// </summary>
		public event GetJobHandler GetJob;

		public delegate void ExceptionHandler(Exception ex);
		public event ExceptionHandler ThreadException;

		public SynchronousThreadPool(int nNumberOfThreads,TimeSpan threadSleepInterval)
		{
			numberOfThreads = nNumberOfThreads;
			this.threadSleepInterval = threadSleepInterval;
			threads = new List<Thread>();
			idleThreads = new List<bool>();
		}
		public SynchronousThreadPool(string poolName,int nNumberOfThreads,TimeSpan threadSleepInterval,int maxJobQueueLength)
		{
			this.poolName = poolName;
			numberOfThreads = nNumberOfThreads;
			this.threadSleepInterval = threadSleepInterval;
			threads = new List<Thread>();
			idleThreads = new List<bool>();
			this.maxJobQueueLength = maxJobQueueLength;
		}


		protected int numberOfThreads;
		protected TimeSpan threadSleepInterval;
		protected List<Thread> threads;
		/// <summary>
		/// Parallel to threads by index; true means the worker at that index is not processing a
		/// job.
		/// </summary>
		protected List<bool> idleThreads;
		/// <summary>
		/// Workers that have entered ThreadFunction and not yet finished it.
		/// </summary>
		protected int startedCount;
		protected bool keepRunning;
		/// <summary>
		/// Workers are background threads, so they never keep the process alive. The idle flags are
		/// added in start order, matching each worker's index in threads.
		/// </summary>
		public void StartThreads()
		{
			lock(this.threads)
			{
				this.keepRunning = true;
				this.startedCount = 0;
				for(int x = 0;x < numberOfThreads;x++)
				{
					Thread thread = new Thread(new ThreadStart(ThreadFunction));
					thread.IsBackground = true;
					thread.Name = String.Format("{0} - thread {1}",poolName,x.ToString());
					threads.Add(thread);
					idleThreads.Add(true);
					thread.Start();
				}
			}
		}

		/// <summary>
		/// A copy; workers that have exited show up as null entries.
		/// </summary>
		public Thread[] Threads
		{
			get
			{
				return this.threads.ToArray();
			}
		}
		/// <summary>
		/// keepRunning is cleared, and a worker leaves the loop after its current job, or within a
		/// sleep interval when it waits for one.
		/// </summary>
		public bool StopThreads()
		{
			// Joins each worker in turn, so this blocks for as long as any running job handler
			// takes to return.
			this.keepRunning = false;
			for(int x = 0;x < threads.Count;x ++)
			{
				Thread thread = threads[x];
				if(thread!=null)
				{
					thread.Join();
					threads[x] = null;
				}
			}
			return true;
		}

		public void WaitWhileBusy()
		{
			while(this.JobCount > 0 || !this.IsPoolIdle)
			{
				Thread.Sleep(this.threadSleepInterval);
			}
		}

		public int NumberOfThreads
		{
			get
			{
				return this.numberOfThreads;
			}
		}
		public string Name
		{
			get
			{
				return poolName;
			}
			set
			{
				poolName = value;
			}
		}

		/// <summary>
		/// When there is no handler, or the handler itself throws, the original exception is stored
		/// and the handler's own exception is dropped.
		/// </summary>
		protected void CallExceptionHandler(Exception ex)
		{
			try
			{
				if(this.ThreadException != null)
					this.ThreadException(ex);
				else
				{
					lock(this.unhandledExceptions)
					{
						this.unhandledExceptions.Add(ex);
					}
				}
			}
			catch
			{
				lock(this.unhandledExceptions)
				{
					this.unhandledExceptions.Add(ex);
				}
			}
		}

		/// <summary>
		/// The live list; workers add to it under its own lock, so readers running alongside them
		/// should lock it too.
		/// </summary>
		public List<Exception> UnhandledExceptions
		{
			get
			{
				return unhandledExceptions;
			}
		}
		protected void SetIdle(int threadNumber)
		{
			lock(this.threads)
			{
				idleThreads[threadNumber] = true;
			}
		}
		protected void SetWorking(int threadNumber)
		{
			lock(this.threads)
			{
				idleThreads[threadNumber] = false;
			}
		}
		protected void ThreadFunction()
		{
			THREAD_CONTEXT_TYPE context = default(THREAD_CONTEXT_TYPE);
			int threadNumber;
			lock(this.threads)
			{
				// The worker's own index in threads is its index into idleThreads.
				startedCount++;
				// StartThreads holds this same lock for its whole loop, so IndexOf runs only after
				// every worker has been added to the list.
				threadNumber = threads.IndexOf(Thread.CurrentThread);
			}
			try
			{
				if(this.InitializeThreadContext != null)
					context = this.InitializeThreadContext();
				while(this.keepRunning)
				{
					try
					{
						JOB_TYPE job = this.GetNextJob(threadNumber);
						if(job != null)
						{
							this.SetWorking(threadNumber);
							if(this.ProcessThreadJob != null)
								this.ProcessThreadJob(job,context);
							else
								throw new Exception("No Job Processing event initialized");
						}
					}
					catch(ThreadAbortException)
					{
						// Abort, an Interrupt and ThreadSelfTerminateException
						// end this worker. Any other exception is reported and the worker keeps
						// looping.
						break;
					}
					catch(ThreadInterruptedException)
					{
						break;
					}
					catch(ThreadSelfTerminateException)
					{
						break;
					}
					catch(Exception ex)
					{
						this.CallExceptionHandler(ex);
						this.SetIdle(threadNumber);
					}
					finally
					{
						// Runs after every pass, including passes that found no job and passes
						// that break out of the loop.
						this.SetIdle(threadNumber);
					}
				}

			}
			catch(Exception ex)
			{
				this.CallExceptionHandler(ex);
			}
			finally
			{
				try
				{
					if(this.ReleaseThreadContext != null)
						this.ReleaseThreadContext(context);
				}
				catch(Exception ex)
				{
					this.CallExceptionHandler(ex);
				}
				finally
				{
					// Clearing its own slot lets Threads and StopThreads skip this worker; its
					// idle flag stays true, so an exited worker counts as idle.
					threads[threadNumber] = null;
				}

				lock(this.threads)
				{
					startedCount--;
				}
			}
		}

		public Queue<JOB_TYPE> JobQueue
		{
			get
			{
				return this.jobQueue;
			}
		}

		public int MaxJobQueueLength
		{
			get
			{
				return maxJobQueueLength;
			}
			set
			{
				this.maxJobQueueLength = value;
			}
		}

		public void AddJob(JOB_TYPE job)
		{
			// Polls once per sleep interval until the queue drops below its limit.
			while(this.JobCount >= this.maxJobQueueLength)
			{
				Thread.Sleep(this.threadSleepInterval);
			}
			lock(this.jobQueue)
			{
				this.jobQueue.Enqueue(job);
				// Only the empty-to-one transition signals; GetNextJob keeps the event set while
				// items remain, so later jobs need no signal of their own.
				if(this.jobQueue.Count == 1)
					this.syncEvent.Set();
			}

		}


		protected JOB_TYPE GetNextJob(int threadNumber)
		{
			if(this.GetJob != null)
				return this.GetJob();
			// The result is ignored: on a signal or a timeout the queue is checked either way, so
			// a missed signal costs at most one interval.
			this.syncEvent.WaitOne(this.threadSleepInterval);
			lock(this.jobQueue)
			{
				try
				{
					if(jobQueue.Count > 0)
					{
						// The worker is marked busy before the dequeue while the queue lock is
						// still held, so WaitWhileBusy never sees an empty queue while the taken
						// job's worker still looks idle.
						this.SetWorking(threadNumber);
						return jobQueue.Dequeue();
					}
					else
						return default(JOB_TYPE);
				}
				finally//need to do this as it's not a real '1 shot'
				{
					if(this.jobQueue.Count == 0)
						this.syncEvent.Reset();
					else
						this.syncEvent.Set();

				}
			}
		}
		public void PurgeJobs()
		{
			lock(this.jobQueue)
			{
				// Jobs already taken keep running; a still-set event lets one waiter return at
				// once and find the queue empty.
				this.jobQueue.Clear();
			}
		}

		public int JobCount
		{
			get
			{
				int ret = 0;
				lock(this.jobQueue)
				{
					ret = jobQueue.Count;
				}
				return ret;
			}
		}
		public int ThreadCount
		{
			get
			{
				int ret = 0;
				lock(this.threads)
				{
					ret = this.startedCount;
				}
				return ret;
			}
		}
		public int IdleThreadCount
		{
			get
			{
				int iIdle;
				lock(this.threads)
				{
					int x;
					iIdle = 0;
					for(x = 0;x < this.idleThreads.Count;x++)
					{
						if(this.idleThreads[x])
							iIdle ++;
					}

				}
				return iIdle;
			}
		}
		public bool IsPoolIdle
		{
			get
			{
				lock(this.threads)
				{
					int x;
					for(x = 0;x < this.idleThreads.Count;x++)
					{
						if(!this.idleThreads[x])
							return false;
					}
					return true;
				}
			}
		}
		/// <summary>
		/// Fraction of busy flags, e.g. one busy out of four gives 0.25; with no workers ever
		/// started it returns 1.
		/// </summary>
		public double GetThreadUsage()
		{
			int iBusy;
			lock(this.threads)
			{
				int x;
				iBusy = 0;
				for(x = 0;x < this.idleThreads.Count;x++)
				{
					if(!this.idleThreads[x])
						iBusy ++;
				}
				if(this.idleThreads.Count > 0)
					return (double)iBusy / this.idleThreads.Count;
			}
			return 1;
		}


		#region IDisposable Members

		public void Dispose()
		{
			this.StopThreads();
		}

		#endregion
	}
}
