/*
 * Runs a fixed number of background worker threads that take jobs from an internal queue, or from
 * the GetJob event when subscribed, and pass each job with a per-thread context to the
 * ProcessThreadJob event or the legacy job delegate. Events should be subscribed before
 * StartThreads, since each worker reads InitializeThreadContext once on start; only the delegate
 * constructor starts threads itself. The threads list doubles as the lock for the idle flags and
 * started count, the queue locks on itself, and keepRunning is the shared stop signal. Worker
 * exceptions go to ThreadException, or into UnhandledExceptions without a subscriber.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Abstract, reusable thread pool.
	/// JOB_TYPE - the job to be performed
	/// THREAD_CONTEXT_TYPE - allows for thread-specific variable resources to be passed down to the processing delegate 
	/// </summary>
	public class ThreadPool<JOB_TYPE, THREAD_CONTEXT_TYPE> : IDisposable
	{
		// passed by user
		protected ProcessJobHandler jobHandler = null;
		/// <summary>
		/// Legacy delegates, used only when the matching event has no subscriber.
		/// </summary>
		protected InitThreadContextHandler initHandler = null;
        protected ReleaseContextHandler releaseHandler = null;

		/// <summary>
		/// Thrown from a job handler, it ends only that worker's loop; its context is still
		/// released and nothing is reported.
		/// </summary>
		public class ThreadSelfTerminateException : Exception
		{
            public ThreadSelfTerminateException() : base("Thread is self terminating") { }
		}

		// the main progress event
		public delegate void ProcessJobHandler(JOB_TYPE job, THREAD_CONTEXT_TYPE context);

		// the delegate used to create thread context
		public delegate THREAD_CONTEXT_TYPE InitThreadContextHandler();

		// the delegate used to release thread context
		public delegate void ReleaseContextHandler(THREAD_CONTEXT_TYPE context);

		// exception handler callback
		public delegate void ExceptionHandler(Exception ex);

        /// <summary>
        /// When subscribed, replaces the internal queue as the job source; a null result makes the
        /// worker sleep one interval.
        /// </summary>
        public delegate JOB_TYPE GetJobHandler();


        protected string poolName = "Thread Pool";
		protected int numberOfThreads;
		/// <summary>
		/// Poll period for idle workers, for AddJob waiting on a full queue and for WaitWhileBusy,
		/// and the pause after a failed job.
		/// </summary>
		protected TimeSpan threadSleepInterval;

		protected List<Thread> threads;
		protected List<bool> idleThreads;

		protected Queue<JOB_TYPE> jobQueue = new Queue<JOB_TYPE>();
		
		protected List<Exception> unhandledExceptions = new List<Exception>();

		protected int startedCount;
		protected bool keepRunning;

		protected int maxJobQueueLength = Int32.MaxValue;

		[Obsolete("Use the constructor with the TimeSpan parameter instead")]
		public ThreadPool(int nNumberOfThreads, int nThreadSleepIntervalMsec)
		{
			numberOfThreads = nNumberOfThreads;
			threadSleepInterval = TimeSpan.FromMilliseconds(nThreadSleepIntervalMsec);
			threads = new List<Thread>();
			idleThreads = new List<bool>();
		}

		[Obsolete("Use the constructor: ThreadPool(int, TimeSpan). Instead of using delegates - use event members to subscribe to events after the object is created")] 
		public ThreadPool(
			ProcessJobHandler jobHandler, 
			InitThreadContextHandler initHandler, 
			ReleaseContextHandler releaseHandler,
			int nNumberOfThreads, 
			int nThreadSleepIntervalMsec)
		{
			this.jobHandler = jobHandler;
			this.initHandler = initHandler;
			this.releaseHandler = releaseHandler;
			numberOfThreads = nNumberOfThreads;
			threadSleepInterval = TimeSpan.FromMilliseconds(nThreadSleepIntervalMsec);
			threads = new List<Thread>();
			idleThreads = new List<bool>();

			StartThreads();
		}

		[Obsolete("Use StopThreads() instead")]
		public void TerminateThreads(int nTimeout)
		{
			StopThreads();
		}

		public event ExceptionHandler ThreadException;
		public event InitThreadContextHandler InitializeThreadContext;
		public event ReleaseContextHandler ReleaseThreadContext;
		public event ProcessJobHandler ProcessThreadJob;
        public event GetJobHandler GetJob;

        /// <summary>
        /// Does not start threads; subscribe the events, then call StartThreads.
        /// </summary>
        public ThreadPool(int nNumberOfThreads, TimeSpan threadSleepInterval)
		{
			numberOfThreads = nNumberOfThreads;
			this.threadSleepInterval = threadSleepInterval;
			threads = new List<Thread>();
			idleThreads = new List<bool>();
		}

		public ThreadPool(string poolName, int nNumberOfThreads, TimeSpan threadSleepInterval, int maxJobQueueLength)
		{
			this.poolName = poolName;
			numberOfThreads = nNumberOfThreads;
			this.threadSleepInterval = threadSleepInterval;
			threads = new List<Thread>();
			idleThreads = new List<bool>();
			this.maxJobQueueLength = maxJobQueueLength;
		}

		/// <summary>
		/// Workers start while this lock is held and each first locks threads to find its index, so
		/// none looks itself up before the list is complete.
		/// </summary>
		public void StartThreads()
		{
			lock(threads)
			{
				keepRunning = true;
				startedCount = 0;
				for (int i = 0; i < numberOfThreads; i++)
				{
					Thread thread = new Thread(ThreadFunction);

					thread.IsBackground = true;
					thread.Name = String.Format("{0} - thread {1}", poolName, i.ToString());

					threads.Add(thread);
					idleThreads.Add(true);
					thread.Start();
				}
			}
		}

		public Thread[] Threads
		{
			get
			{
				return threads.ToArray();
			}
		}

		/// <summary>
		/// Workers see the cleared flag only between jobs, so each finishes its current job first;
		/// Join waits without a limit, and jobs still queued stay in the queue.
		/// </summary>
		public bool StopThreads()
		{
			keepRunning = false;//signal no more jobs from the queue; each worker sees it within a sleep interval

			//block on em finishing till dead
			for (int i = 0; i < threads.Count; i++)
			{                
				Thread thread = threads[i];
				if (thread != null)
				{
					thread.Join();          
					threads[i] = null; //so we don't wait on them twice
				}
			}
			return true;
		}

		/// <summary>
		/// Polls until the queue is empty and no worker is busy; with GetJob subscribed JobCount is
		/// zero, so only the busy flags count.
		/// </summary>
		public void WaitWhileBusy()
		{
			//queue must be empty AND all threads must be done processing 
			//THIS DOES NOT STOP the threads from functioning
			while (JobCount > 0 || IsPoolIdle == false)
			{
				Thread.Sleep(threadSleepInterval);
			}
		}

		public int NumberOfThreads
		{
			get 
			{
				return numberOfThreads;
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
		/// If the ThreadException handler itself throws, the original exception is stored instead,
		/// so the worker keeps running.
		/// </summary>
		protected void CallExceptionHandler(Exception ex)
		{
			//this makes sure thread never ends because of exception dispatch method
			try
			{
				if (ThreadException != null)
				{
					ThreadException(ex);
				}
				else
				{
					lock(unhandledExceptions)
					{
						unhandledExceptions.Add(ex);
					}
				}
			}
			catch
			{
				lock(unhandledExceptions) { unhandledExceptions.Add(ex); }
			}
		}

		/// <summary>
		/// The live list, filled by workers under a lock on itself; lock it while reading it during
		/// a run.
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
			lock (threads)
			{
				idleThreads[threadNumber] = true;
			}
		}

		protected void SetWorking(int threadNumber)
		{
			lock (threads)
			{
				idleThreads[threadNumber] = false;
			}
		}

		/// <summary>
		/// Each worker builds its context once, loops until keepRunning is cleared or a stop
		/// exception arrives, then releases the context and clears its slot.
		/// </summary>
		protected void ThreadFunction()
		{
			int threadNumber;

			THREAD_CONTEXT_TYPE threadContext = default(THREAD_CONTEXT_TYPE);

			lock (threads)
			{
				startedCount++;
				threadNumber = threads.IndexOf(Thread.CurrentThread);
			}

			try
			{
				// A throw from context creation skips the loop and goes to the outer catch, so the
				// thread ends after reporting it.
				if (InitializeThreadContext != null)
					threadContext = InitializeThreadContext();
				else if (initHandler != null) 
					threadContext = initHandler();
				else threadContext = default(THREAD_CONTEXT_TYPE);

				while(keepRunning)
				{
					
					try
					{
						JOB_TYPE job = GetNextJob(threadNumber);

						if (job != null)
						{
							SetWorking(threadNumber);
							if (ProcessThreadJob != null)
								ProcessThreadJob(job, threadContext);
							else if (jobHandler != null) 
								jobHandler(job, threadContext);
							else throw new Exception("No Job Handler delegate or event initialized");
						}
						else
						{
							Thread.Sleep(threadSleepInterval);
						}
					}
					catch(ThreadAbortException)
					{
						break; // we want to silently exit here
					}
					catch(ThreadInterruptedException)
					{
						break;
					}
					catch (ThreadSelfTerminateException)
					{
                        break;
					}
					catch(Exception ex)
					{
						// The job failed: report it and pause one interval before the next job.
						CallExceptionHandler(ex);
						SetIdle(threadNumber);
						Thread.Sleep(threadSleepInterval);
					}
					finally
					{
						// Runs after every iteration, so a worker is marked busy only from taking
						// a job until this point.
						SetIdle(threadNumber);
					}

				} // while keepRunning

			}
			catch(Exception ex)
			{
				CallExceptionHandler(ex);
			}
			finally
			{
				try
				{
					if (ReleaseThreadContext != null)
						ReleaseThreadContext(threadContext);
					else if (releaseHandler != null)
						releaseHandler(threadContext);
				}
				catch(Exception ex)
				{
					CallExceptionHandler(ex);
				}
				finally
				{
					threads[threadNumber] = null;					
				}
				lock(threads)
				{
					startedCount--;
				}
			}
		}

		/// <summary>
		/// Returns the queue itself; code using it directly must lock it as AddJob and GetNextJob
		/// do.
		/// </summary>
		public Queue<JOB_TYPE> JobQueue
		{
			get 
			{
				return jobQueue;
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
				maxJobQueueLength = value;
			}
		}

		/// <summary>
		/// Blocks the calling thread, checking every interval, until the queue is below
		/// MaxJobQueueLength; a limit of zero keeps it waiting forever.
		/// </summary>
		public void AddJob(JOB_TYPE job)
		{
			while (JobCount >= maxJobQueueLength)
			{
				Thread.Sleep(threadSleepInterval);
			}

			lock (jobQueue)
			{
				jobQueue.Enqueue(job);
			}
		}

		protected JOB_TYPE GetNextJob(int threadNumber)
		{

            if (GetJob != null)
                return GetJob();

            lock (jobQueue)
            {
                if (jobQueue.Count > 0)    
                {
                    // Marking the worker busy inside the queue lock, before the job leaves the
                    // queue, means WaitWhileBusy never sees an empty queue with every worker idle
                    // while a job is being handed over.
                    SetWorking(threadNumber);
                    return jobQueue.Dequeue();
                }
                else
                    return default(JOB_TYPE);
            }
        }

		public void PurgeJobs()
		{
			lock (jobQueue)
			{
				jobQueue.Clear();
			}
		}

		public int JobCount
		{
			get
			{
				int nCount;
				lock (jobQueue)
				{
					nCount = jobQueue.Count;
				}
				return nCount;
			}
		}

		public int ThreadCount
		{
			get
			{
				int nCount;
				lock(threads)
				{
					nCount = startedCount;
				}

				return nCount; 
			}
		}

		public int IdleThreadCount
		{
			get
			{
				int count, i;

				lock (threads)
				{
					count = 0;
					for(i=0;i<idleThreads.Count;i++)
					{
						if (idleThreads[i])
							count ++;
					}
				}
				return count;

			}
		}

		public bool IsPoolIdle
		{
			get
			{ 
				bool ret = true;

				lock (threads)
				{
					for(int i=0;i<idleThreads.Count;i++)
					{
						if (!idleThreads[i])
						{
							ret = false;
							break;
						}
					}
				}
				return ret; 
			}
		}

		/// <summary>
		/// Share of slots marked busy: with 4 slots and 1 busy it returns 0.25; with no slots it
		/// returns 1.
		/// </summary>
		public double GetThreadUsage()
		{
			int busy, i;
			double used;

			lock (threads)
			{
				busy = 0;
				for(i=0;i<idleThreads.Count;i++)
				{
					if (!idleThreads[i])
						busy ++;
				}

				if (idleThreads.Count > 0)
					used = (double)busy/idleThreads.Count;
				else
					used = 1;
			}
			return used;
		}

		public void Dispose()
		{
			StopThreads();
		}

	}
}
