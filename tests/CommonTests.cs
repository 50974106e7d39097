/*
 * xUnit checks of the RALLAVIO.Common helpers: creating objects by reflection, two thread pools,
 * the lock and counter primitives, file watching, persistence and stream messages, typed
 * conversion, Integer128, small string and list helpers, the registry wrapper and the installation
 * folder. The three small types declared first are the message and collection types that the
 * round-trip and list checks send and fill. Both pool checks share CheckPoolRun. The thread,
 * watcher and semaphore checks start real threads and wait with fixed sleeps and timeouts, so they
 * depend on timing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RALLAVIO.Common;
using Xunit;

/// <summary>
/// Pipe message for the round-trip check; its payload there holds a comma, a newline and a tab, so
/// it shows that such characters survive the trip through the stream.
/// </summary>
[Serializable]
public class PipeTask : UnnamedPipeMessage
{
	public string Payload;
	public PipeTask() { }
	/// <summary>
	/// The task id goes to the base constructor and is read back later as TaskId.
	/// </summary>
	public PipeTask(string taskId, string payload) : base(taskId) { Payload = payload; }
}

/// <summary>
/// Passes itself as the type argument, so StreamNote.SendMessage and ReceiveMessage are typed to
/// StreamNote and need no cast; the round trip sends text ending in a carriage return and line
/// feed, plus an int.
/// </summary>
[Serializable]
public class StreamNote : TextStreamMessage<StreamNote>
{
	public string Text;
	public int Number;
}

/// <summary>
/// List that accepts only strings through IsValidItemType; the helper check shows that Add or an
/// indexer set with an int throws ArgumentException, a null throws ArgumentNullException, and a
/// rejected set leaves the list unchanged.
/// </summary>
public class StringList : TypedCollectionBase
{
	protected override bool IsValidItemType(object item) { return item is string; }
}

public class CommonTests
{
	[Fact]
	public void ObjectFactoryCreatesAnObjectAgainFromWhatItSaysOfIt()
	{
		// The assembly is given by file path and the class by its full name.
		string assembly = typeof(NameValuePair).Assembly.Location;
		object pair = ObjectFactory.CreateObject(assembly, "RALLAVIO.Common.NameValuePair");
		Assert.IsType<NameValuePair>(pair);

		// Assembly name and class name are joined with a comma into one string, so the
		// one-argument overload has to split them again and rebuild the same type.
		object again = ObjectFactory.CreateObject(ObjectFactory.GetAssemblyName(pair) + "," + ObjectFactory.GetClassName(pair));
		Assert.IsType<NameValuePair>(again);
		// A class name without its namespace, like an assembly path that does not exist, gives
		// ArgumentException rather than null.
		Assert.Throws<ArgumentException>(() => ObjectFactory.CreateObject(assembly, "NameValuePair"));
		Assert.Throws<ArgumentException>(() => ObjectFactory.CreateObject("/no/such.dll", "X"));
	}

	/// <summary>
	/// Shared check for both pools: it queues 12 jobs, waits until the pool is idle, expects all 12
	/// recorded, stops the pool, then expects one release per worker (3) and more than one distinct
	/// thread name. Because the caller's local is passed by ref, the count read after stop includes
	/// every increment made by the release handlers.
	/// </summary>
	static void CheckPoolRun(Action<int> addJob, Action waitWhileBusy, Func<bool> stop, ref int released, List<string> done, HashSet<string> threadNames)
	{
		for (int i = 0; i < 12; i++)
			addJob(i);
		waitWhileBusy();
		// The lock matches the one the job handlers take while adding from worker threads.
		lock (done)
			Assert.Equal(12, done.Count);
		stop();
		// Read only after stop, because contexts are released while the threads stop.
		Assert.Equal(3, released);
		// The names are the per-thread contexts, so a single name means a single worker took every
		// job.
		Assert.True(threadNames.Count > 1, "jobs ran on one thread only");
	}

	[Fact]
	public void ThreadPoolRunsJobsOnSeveralThreadsAndReleasesEveryContext()
	{
		// Each of the 20 runs builds, runs and stops a new pool, so a failure in any one cycle
		// fails the check.
		for (int run = 0; run < 20; run++)
		{
			List<string> done = new List<string>();
			HashSet<string> names = new HashSet<string>();
			int released = 0;
			// The 3 matches the three releases that CheckPoolRun expects.
			ThreadPool<string, string> pool = new ThreadPool<string, string>("pool", 3, TimeSpan.FromMilliseconds(5), 100);
			// Each worker's context is its thread name, which the job handler records in names.
			pool.InitializeThreadContext += () => Thread.CurrentThread.Name;
			// Interlocked because release handlers run on the pool's threads.
			pool.ReleaseThreadContext += context => Interlocked.Increment(ref released);
			// The 20 ms sleep keeps workers busy long enough for jobs to spread over more than one
			// thread.
			pool.ProcessThreadJob += (job, context) => { Thread.Sleep(20); lock (done) { done.Add(job); names.Add(context); } };
			pool.StartThreads();
			CheckPoolRun(i => pool.AddJob("job" + i), pool.WaitWhileBusy, pool.StopThreads, ref released, done, names);
		}
	}

	[Fact]
	public void SynchronousThreadPoolRunsJobsOnSeveralThreadsAndReleasesEveryContext()
	{
		for (int run = 0; run < 20; run++)
		{
			List<string> done = new List<string>();
			HashSet<string> names = new HashSet<string>();
			int released = 0;
			// Same setup and same checks as the ThreadPool case, against the synchronous variant.
			SynchronousThreadPool<string, string> pool = new SynchronousThreadPool<string, string>("sync pool", 3, TimeSpan.FromMilliseconds(5), 100);
			pool.InitializeThreadContext += () => Thread.CurrentThread.Name;
			pool.ReleaseThreadContext += context => Interlocked.Increment(ref released);
			pool.ProcessThreadJob += (job, context) => { Thread.Sleep(20); lock (done) { done.Add(job); names.Add(context); } };
			pool.StartThreads();
			CheckPoolRun(i => pool.AddJob("job" + i), pool.WaitWhileBusy, pool.StopThreads, ref released, done, names);
		}
	}

	[Fact]
	public void SyncCountLimitsHoldersAndSyncEventWakesAtZero()
	{
		// Six threads pass through a SyncLock on a count of 2; the most seen inside at once must
		// be exactly 2, which shows both that the limit holds and that it is reached while each
		// holder sleeps 30 ms.
		SyncCount count = new SyncCount(2);
		int inside = 0, most = 0;
		Thread[] threads = Enumerable.Range(0, 6).Select(_ => new Thread(() =>
		{
			using (new SyncLock(count))
			{
				int now = Interlocked.Increment(ref inside);
				// The lock makes the read-compare-write of most atomic; Interlocked covers only
				// inside.
				lock (count) most = Math.Max(most, now);
				Thread.Sleep(30);
				Interlocked.Decrement(ref inside);
			}
		})).ToArray();
		foreach (Thread t in threads) t.Start();
		foreach (Thread t in threads) t.Join();
		Assert.Equal(2, most);

		// Two Acquire calls raise the count to 2; the other thread releases twice, 50 ms apart,
		// and Wait returns once the count is back at zero.
		SyncEvent ev = new SyncEvent();
		ev.Acquire();
		ev.Acquire();
		new Thread(() => { Thread.Sleep(50); ev.Release(); Thread.Sleep(50); ev.Release(); }).Start();
		ev.Wait(5000);
		Assert.Equal(0, ev.Count);
	}

	[Fact]
	public void EventLocksAndMutexLockGuardTheirBlocks()
	{
		// Event created signalled: EventLock takes it, so a zero wait fails inside the block, and
		// disposing the lock signals it again.
		AutoResetEvent ev = new AutoResetEvent(true);
		using (new EventLock(ev))
			Assert.False(ev.WaitOne(0));
		Assert.True(ev.WaitOne(0));

		// One-slot semaphore: the lock holds the slot inside the block and gives it back on
		// dispose; the next two lines take the slot and return it.
		System.Threading.Semaphore sem = new System.Threading.Semaphore(1, 1);
		using (new SemaphoreLock.EventLock(sem))
			Assert.False(sem.WaitOne(0));
		Assert.True(sem.WaitOne(0));
		sem.Release();
		// Built with false, this lock takes nothing; neither Unlock on it nor Dispose after an
		// explicit Unlock adds a slot, because the final pair of zero waits shows the count is
		// still exactly one.
		using (SemaphoreLock.EventLock unlocked = new SemaphoreLock.EventLock(sem, false))
			unlocked.Unlock();
		using (SemaphoreLock.EventLock once = new SemaphoreLock.EventLock(sem))
			once.Unlock();
		Assert.True(sem.WaitOne(0));
		Assert.False(sem.WaitOne(0));

		// A GUID suffix keeps the system-wide mutex name unique, so no other process or earlier
		// run holds it.
		string name = "backend-mutex-" + Guid.NewGuid().ToString("N");
		using (MutexLock held = new MutexLock(name, true))
		{
			bool otherGot = true;
			// Mutex ownership belongs to a thread, so the contest needs a second thread; a timed
			// Acquire there must leave the mutex unowned by that thread.
			Thread other = new Thread(() => { MutexLock m = new MutexLock(name); m.Acquire(100); otherGot = m.mutex.WaitOne(0); });
			other.Start();
			other.Join();
			Assert.False(otherGot);
			Exception timedOut = null;
			// Asking for ownership in the constructor with a 100 ms timeout throws while the outer
			// lock holds the mutex, with "timeout" in the message.
			other = new Thread(() => timedOut = Record.Exception(() => new MutexLock(name, true, TimeSpan.FromMilliseconds(100))));
			other.Start();
			other.Join();
			Assert.Contains("timeout", timedOut.Message);
		}
	}

	/// <summary>
	/// Tries Acquire on a background thread, so an Acquire that never returns cannot keep the
	/// process alive, and reports whether it finished within msec.
	/// </summary>
	static bool AcquiresWithin(RALLAVIO.Common.Semaphore semaphore, int msec)
	{
		Thread t = new Thread(() => semaphore.Acquire());
		t.IsBackground = true;
		t.Start();
		return t.Join(msec);
	}

	[Fact]
	public void SemaphoreCountsUnnamedAndSharesANamedCount()
	{
		// With a count of 2, two acquires use it up and a third blocks; after Release the blocked
		// background thread gets through, and the 200 ms sleep gives it time before Close.
		RALLAVIO.Common.Semaphore unnamed = new RALLAVIO.Common.Semaphore(2);
		unnamed.Acquire();
		unnamed.Acquire();
		Assert.False(AcquiresWithin(unnamed, 200));
		unnamed.Release();
		Thread.Sleep(200);
		unnamed.Close();
		// After Close, Acquire throws a plain Exception.
		Assert.Throws<Exception>(() => unnamed.Acquire());

		string name = "backend-sem-" + Guid.NewGuid().ToString("N");
		// Objects made with the same name share one count; waiting stays blocked until first
		// releases, so the single slot is held from creation and the count is shared.
		using (RALLAVIO.Common.Semaphore first = new RALLAVIO.Common.Semaphore(1, name, true))
		using (RALLAVIO.Common.Semaphore second = new RALLAVIO.Common.Semaphore(1, name))
		{
			RALLAVIO.Common.Semaphore waiting = new RALLAVIO.Common.Semaphore(1, name);
			Thread t = new Thread(() => waiting.Acquire());
			t.Start();
			Assert.False(t.Join(200));
			first.Release();
			Assert.True(t.Join(5000));
			waiting.Close();
		}
	}

	[Fact]
	public void FileWatcherReportsChangesAndTheDeletionOfAMixedCaseFile()
	{
		// File work happens inside a TempDir that is disposed at the end of the block.
		using (TempDir dir = new TempDir())
		{
			string file = dir.Write("MyConfig.xml", "<a/>");
			ManualResetEvent changed = new ManualResetEvent(false);
			string seen = null;
			// Watches one file given by full path; the handler gets directory, file name and
			// change kind, and their joined path must equal the path written.
			using (FileWatcher watcher = new FileWatcher(file))
			{
				watcher.FileChanged += (d, f, type) => { seen = Path.Combine(d, f); changed.Set(); };
				// The pause lets the watcher start before the write it must see.
				Thread.Sleep(300);
				File.WriteAllText(file, "<b/>");
				Assert.True(changed.WaitOne(10000));
				Assert.Equal(file, seen);
			}
			changed.Reset();
			// Directory and mixed-case file name form; after a change, deleting the file must at
			// some point report Deleted, so SpinUntil waits for that kind instead of taking the
			// first event.
			using (FileWatcher watcher = new FileWatcher(dir.Path, "MyConfig.xml"))
			{
				WatcherChangeTypes last = 0;
				watcher.FileChanged += (d, f, type) => { last = type; changed.Set(); };
				Thread.Sleep(300);
				File.WriteAllText(file, "<c/>");
				Assert.True(changed.WaitOne(10000));
				File.Delete(file);
				Assert.True(SpinWait.SpinUntil(() => last == WatcherChangeTypes.Deleted, 10000));
			}
		}
	}

	[Fact]
	public void PersistenceSerializersAndMessagesRoundTrip()
	{
		using (TempDir dir = new TempDir())
		{
			// A file that does not exist loads as the default passed in.
			FilePersistence.Save(new Integer128(1, 2), dir["i.bin"]);
			Assert.Equal(new Integer128(1, 2), FilePersistence.Load(dir["i.bin"], null));
			Assert.Equal("default", FilePersistence.Load(dir["none.bin"], "default"));
		}
		// Binary and SOAP round trips, compared through Integer128's value equality.
		Assert.Equal(new Integer128(3, 4), Serializer.DeSerialize(Serializer.Serialize(new Integer128(3, 4))));
		Assert.Equal(new Integer128(5, 6), Serializer.SoapDeSerialize(Serializer.SoapSerialize(new Integer128(5, 6))));

		// Two message types are written on one stream in order, read back in the same order, and a
		// further Receive at the end yields null.
		MemoryStream stream = new MemoryStream();
		StreamWriter writer = new StreamWriter(stream);
		UnnamedPipeMessage.Send(writer, new PipeTask("t1", "line one,\nline two\t"));
		StreamNote.SendMessage(writer, new StreamNote { Text = "note\r\n", Number = 7 });
		// Flush before rewinding, or buffered text never reaches the MemoryStream.
		writer.Flush();
		stream.Position = 0;
		StreamReader reader = new StreamReader(stream);
		PipeTask task = (PipeTask)UnnamedPipeMessage.Receive(reader);
		Assert.Equal("t1", task.TaskId);
		Assert.Equal("line one,\nline two\t", task.Payload);
		StreamNote note = StreamNote.ReceiveMessage(reader);
		Assert.Equal("note\r\n", note.Text);
		Assert.Equal(7, note.Number);
		Assert.Null(UnnamedPipeMessage.Receive(reader));
	}

	[Fact]
	public void TypedAccessorConvertsWithDefaults()
	{
		// Words ("yes", "F"), numbers (2 is true) and padded text (" 42 ") are converted; text
		// that cannot be parsed takes the given default.
		Assert.True(new TypedAccessor("yes").Boolean());
		Assert.False(TypedAccessor.GetBoolean("F"));
		Assert.True(TypedAccessor.GetBoolean(2));
		Assert.True(TypedAccessor.GetBoolean("maybe", true));
		Assert.Equal(42, new TypedAccessor(" 42 ").Integer());
		// A double becomes an int by dropping the fraction here: 3.4 gives 3.
		Assert.Equal(3, TypedAccessor.GetInteger(3.4));
		Assert.Equal(7, new TypedAccessor(null).Integer(7));
		Assert.Equal(5000000000L, TypedAccessor.GetLong("5000000000"));
		Assert.Equal(2.5, new TypedAccessor("2.5").Double());
		// Doubles convert to decimals exactly at both ends: 1e-5 gives 0.00001 and 1e20 gives the
		// full twenty-one digit integer.
		Assert.Equal(0.00001m, TypedAccessor.GetDecimal(1e-5));
		Assert.Equal(100000000000000000000m, TypedAccessor.GetDecimal(1e20));
		Assert.Equal(1.25m, new TypedAccessor("1.25").Decimal());
		Assert.Equal(new DateTime(2001, 2, 3), TypedAccessor.GetDateTime("2001-02-03"));
		Assert.Equal(DateTime.MinValue, TypedAccessor.GetDateTime("not a date", DateTime.MinValue));
		Assert.Equal("x", new TypedAccessor(null).String("x"));
		// A null with no default gives NullReferenceException rather than zero.
		Assert.Throws<NullReferenceException>(() => TypedAccessor.GetInteger(null));
	}

	[Fact]
	public void Integer128OrdersAsUnsignedLowHalfAndPrintsHex()
	{
		// The second argument is the low half and compares unsigned, so -1 (all bits set) is above
		// 1.
		Assert.True(new Integer128(0, 1) < new Integer128(0, -1));
		Assert.True(new Integer128(0, -1) > new Integer128(0, 1));
		Assert.True(new Integer128(0, -1) >= new Integer128(0, -1));
		// The first argument is the high half and compares signed, so a high half of -1 is below
		// zero whatever the low half.
		Assert.True(new Integer128(-1, 5) < new Integer128(0, 0));
		Assert.True(new Integer128(1, 0) <= new Integer128(1, 0));
		// Prints 32 hex digits, high half first: (1, -1) gives 1 padded to 16 digits, then 16 f's.
		Assert.Equal("0000000000000001ffffffffffffffff", new Integer128(1, -1).ToString());
		// Bytes fill the low half lowest byte first: {1, 2} gives 0x0201.
		Assert.Equal(new Integer128(0, 0x0201), new Integer128(new byte[] { 1, 2 }));
	}

	[Fact]
	public void SmallHelpersComposeCompareParseFormatAndLocate()
	{
		Assert.Equal("a.b.c", new Name("a", "b", "c").ToString());
		Assert.Equal("a.b.c.d", Name.Compose(new Name("a", "b"), "c", "d"));
		Assert.Equal(new NameValuePair("n", "v"), new NameValuePair("n", "v"));
		Assert.NotEqual(new NameValuePair("n", "v"), new NameValuePair("n", "w"));

		// true sorts by argument ascending, false descending.
		ArrayList points = new ArrayList { new FunctionPoint(3, 0), new FunctionPoint(1, 0), new FunctionPoint(2, 0) };
		points.Sort(new FunctionPointArgumentComparator(true));
		Assert.Equal(new[] { 1.0, 2, 3 }, points.Cast<FunctionPoint>().Select(p => p.Argument));
		points.Sort(new FunctionPointArgumentComparator(false));
		Assert.Equal(new[] { 3.0, 2, 1 }, points.Cast<FunctionPoint>().Select(p => p.Argument));

		// Entries split on ';' and each key on its first '=' only, with spaces trimmed; "m=3=4"
		// keeps "3=4", "bad" has no '=' and is dropped, and keys keep their input order.
		DelimitedParamString parsed = new DelimitedParamString("z=1; a = 2;m=3=4;bad");
		Assert.Equal(new[] { "z", "a", "m" }, parsed.Params.Keys.Cast<string>());
		Assert.Equal("3=4", parsed.Params["m"]);

		IList list = new StringList();
		list.Add("a");
		list.Add("b");
		list[0] = "z";
		Assert.Equal(new[] { "z", "b" }, list.Cast<string>());
		Assert.Throws<ArgumentException>(() => list.Add(1));
		Assert.Throws<ArgumentException>(() => list[1] = 1);
		Assert.Throws<ArgumentNullException>(() => list[1] = null);
		Assert.Equal(new[] { "z", "b" }, list.Cast<string>());

		// Children are indented by four spaces; carriage returns are removed so the check does not
		// depend on the line ending, and only the end is compared.
		Assert.EndsWith("<a>\n    <b />\n</a>", XmlFormatter.Format("<a><b/></a>").Replace("\r", ""));
		// A default Location names the class and method that made it; Location.Here gives exactly
		// "Class.Method".
		Assert.Contains("CommonTests", new Location().ToString());
		Assert.Contains("SmallHelpersComposeCompareParseFormatAndLocate", new Location().ToString());
		Assert.Equal("CommonTests.SmallHelpersComposeCompareParseFormatAndLocate", Location.Here);
	}

	[Fact]
	public void WindowsRegistryRoundTripsEachValueKind()
	{
		// A fresh GUID subkey under the current user keeps runs apart.
		string key = @"Software\BackendTests\" + Guid.NewGuid().ToString("N");
		WindowsRegistry.CurrentUser.String.SetValue(key, "s", "text");
		WindowsRegistry.CurrentUser.Integer.SetValue(key, "i", 7);
		WindowsRegistry.CurrentUser.Long.SetValue(key, "l", 5000000000L);
		WindowsRegistry.CurrentUser.Boolean.SetValue(key, "b", true);
		WindowsRegistry.CurrentUser.MultiString.SetValue(key, "m", new[] { "x", "y" });

		Assert.Equal("text", WindowsRegistry.CurrentUser.String.GetValue(key, "s"));
		Assert.Equal(7, WindowsRegistry.CurrentUser.Integer.GetValue(key, "i"));
		// The Long accessor also reads the value stored through Integer, returning 7 as a long.
		Assert.Equal(7L, WindowsRegistry.CurrentUser.Long.GetValue(key, "i"));
		Assert.Equal(5000000000L, WindowsRegistry.CurrentUser.Long.GetValue(key, "l"));
		Assert.True(WindowsRegistry.CurrentUser.Boolean.GetValue(key, "b"));
		Assert.Equal(new[] { "x", "y" }, WindowsRegistry.CurrentUser.MultiString.GetValue(key, "m"));
		// A missing value returns the given default, but without a default it throws
		// ApplicationException.
		Assert.False(WindowsRegistry.CurrentUser.Boolean.GetValue(key, "missing", false));
		Assert.Throws<ApplicationException>(() => WindowsRegistry.CurrentUser.String.GetValue(key, "missing"));
	}

	[Fact]
	public void InstallationDirectoryIsTheFolderOfTheStartedProgram()
	{
		// Falls back to the library's own assembly when GetEntryAssembly returns null.
		string expected = Path.GetDirectoryName((System.Reflection.Assembly.GetEntryAssembly() ?? typeof(InstallationDirectory).Assembly).Location);
		Assert.Equal(expected, new InstallationDirectory().ToString());
	}
}
