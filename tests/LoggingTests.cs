/*
 * Exercises the static Log and its parts end to end. Each test starts from the four default
 * categories that the constructor restores, with console output captured in a StringWriter, and
 * Dispose puts the real console back and resets Log again. Tests that read XML build it with
 * LoggingXml, which wires four categories to one shared text-file target plus a location-filtered
 * console target, and parse it through Element. The tests then check formatters, several targets,
 * category lookup and a separate BaseLog instance by reading back what each target wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Xml;
using RALLAVIO.Common;
using RALLAVIO.Configuration;
using RALLAVIO.Logging;
using Xunit;

public class LoggingTests : IDisposable
{
	/// <summary>
	/// Path of the assembly that defines Log; every assembly attribute in the XML uses it, so the
	/// configured classes are loaded from that file.
	/// </summary>
	static readonly string LoggingAssembly = typeof(Log).Assembly.Location;
	/// <summary>
	/// Scratch directory for each test: its Path is the log directory in the XML, and its indexer
	/// gives file paths inside it.
	/// </summary>
	readonly TempDir dir = new TempDir();
	readonly StringWriter console = new StringWriter();
	/// <summary>
	/// Kept before the constructor redirects Console.Out, so Dispose can put the real writer back.
	/// </summary>
	readonly TextWriter stdout = Console.Out;

	/// <summary>Puts the static Log back to its four default categories and its text file.</summary>
	public LoggingTests()
	{
		// Dispose and the tests use the same call to end a configured run before files are read
		// back.
		Log.Configure(false, false);
		string[] names = { "Debug", "Info", "Warning", "Error" };
		// Keys pair with names by index, so Category[0..3] hold Debug, Info, Warning and Error;
		// the lookup test expects Error at index 3.
		string[] keys = { Log.defs.debug_logging_enabled, Log.defs.info_logging_enabled, Log.defs.warning_logging_enabled, Log.defs.error_logging_enabled };
		for (int i = 0; i < 4; i++)
			Log.Category[i] = new DefaultLogCategory(names[i], keys[i]);
		// Removes categories a previous test added through AddCategory, such as Audit at index 4,
		// so each test starts with exactly four.
		while (Log.Category.Count > 4)
			Log.Category.RemoveAt(4);
		// Console targets now write into this StringWriter, and tests compare its whole text, so
		// anything written earlier in a test shows up as well.
		Console.SetOut(console);
	}

	public void Dispose()
	{
		Console.SetOut(stdout);
		Log.Configure(false, false);
		dir.Dispose();
	}

	/// <summary>The logging configuration in the shape Log.Configure reads, with one shared file target.</summary>
	string LoggingXml(string targetFile, string extraTargets = "", string infoRefs = "")
	{
		// The placeholders are {0} for the assembly path, {1} for the scratch directory, {2} for
		// the file name without its extension (App.txt gives App, and txt comes from the XML), {3}
		// for extra target elements and {4} for extra target_refs appended to Info. Debug is
		// disabled. Info goes to the file, and to the console only for locations that start with
		// "Tests." and don't end in ".Hidden". Warning's console ref is disabled, and Error goes
		// to the file only.
		return string.Format(@"<logging>
  <formatters>
    <formatter id='single' assembly='{0}' class='RALLAVIO.Logging.SingleLineLogFormatter'><configuration_section><header>## </header></configuration_section></formatter>
    <formatter id='transparent' assembly='{0}' class='RALLAVIO.Logging.TransparentLogFormatter'><configuration_section/></formatter>
  </formatters>
  <targets>
    <target id='file' assembly='{0}' class='RALLAVIO.Logging.TextFileLogTarget'><configuration_section>
      <log_directory>{1}</log_directory><log_file_name_base>{2}</log_file_name_base><log_file_extension>txt</log_file_extension>
      <formatter_ref xpath=""/logging/formatters/formatter[@id='single']""/></configuration_section></target>
    <target id='console' assembly='{0}' class='RALLAVIO.Logging.ConsoleLogTarget'><configuration_section>
      <formatter_ref xpath=""/logging/formatters/formatter[@id='transparent']""/></configuration_section></target>
    {3}
  </targets>
  <location_filters>
    <location_filter id='tests_only' assembly='{0}' class='RALLAVIO.Logging.LocationFilter'><configuration_section>
      <include><starts_with>Tests.</starts_with></include><exclude><ends_with>.Hidden</ends_with></exclude></configuration_section></location_filter>
  </location_filters>
  <categories>
    <category id='Debug' assembly='{0}' class='RALLAVIO.Logging.DefaultLogCategory'><configuration_section><enabled>false</enabled>
      <target_refs><target_ref xpath=""/logging/targets/target[@id='file']""/></target_refs></configuration_section></category>
    <category id='Info' assembly='{0}' class='RALLAVIO.Logging.DefaultLogCategory'><configuration_section>
      <target_refs><target_ref xpath=""/logging/targets/target[@id='file']""/>
        <target_ref xpath=""/logging/targets/target[@id='console']""><location_filter xpath=""/logging/location_filters/location_filter[@id='tests_only']""/></target_ref>{4}</target_refs></configuration_section></category>
    <category id='Warning' assembly='{0}' class='RALLAVIO.Logging.DefaultLogCategory'><configuration_section>
      <target_refs><target_ref xpath=""/logging/targets/target[@id='file']""/><target_ref enabled='false' xpath=""/logging/targets/target[@id='console']""/></target_refs></configuration_section></category>
    <category id='Error' assembly='{0}' class='RALLAVIO.Logging.DefaultLogCategory'><configuration_section>
      <target_refs><target_ref xpath=""/logging/targets/target[@id='file']""/></target_refs></configuration_section></category>
  </categories>
</logging>", LoggingAssembly, dir.Path, Path.GetFileNameWithoutExtension(targetFile), extraTargets, infoRefs);
	}

	/// <summary>
	/// Returns the root element, the form that Log.Configure, LocationFilter.Initialize and
	/// XmlConfig take.
	/// </summary>
	static XmlElement Element(string xml)
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(xml);
		return doc.DocumentElement;
	}

	[Fact]
	public void WithoutConfigurationLogWritesEachCategoryToATextFileBesideTheProgram()
	{
		// Deleted first so text left by an earlier run can't satisfy the assertions; the helper
		// program runs with no logging configuration and is expected to recreate the file.
		string log = TempDir.BinFile("Backend.Tests.log");
		File.Delete(log);
		dir.Mono("Backend.Tests.exe", "log-default");
		string text = File.ReadAllText(log);
		foreach (string category in new[] { "Debug", "Info", "Warning", "Error" })
			Assert.Contains("Category: " + category + "    Location: TestProgram.Main", text);
		// In the default layout the message sits on its own CRLF-delimited line.
		Assert.Contains("\r\ninfo 2\r\n", text);
		Assert.Contains("Process: Backend.Tests (", text);
	}

	[Fact]
	public void ConfigureWritesToTheConsoleWithEachFormatter()
	{
		Location here = new Location("Tests.Here");
		// A fixed Time keeps the date check independent of the clock; it is compared through
		// ToString("G"), so it follows the current culture.
		LogEntry dated = new LogEntry("M1", "text", "ctx", "Tests.Here", "Info", true) { Time = new DateTime(2001, 2, 3, 4, 5, 6) };
		Log.Configure(false, true, new SingleLineLogFormatter("s"));
		Log.InfoCategory.WriteMessage("M1", "single {0}", here, 1);
		Assert.Contains("Category: Info", console.ToString());
		Assert.Contains("single 1", console.ToString());
		Assert.Contains(new DateTime(2001, 2, 3, 4, 5, 6).ToString("G"), new SingleLineLogFormatter("s").Format(dated));

		Assert.Contains("<category>Info</category><location>Tests.Here</location>", new XmlLogFormatter("x").Format(dated));
		// XmlLogFormatter must escape <, > and & in the location.
		dated.Location = "Tests.<Here>&";
		Assert.Contains("<location>Tests.&lt;Here&gt;&amp;</location>", new XmlLogFormatter("x").Format(dated));
		dated.Location = "Tests.Here";
		// The transparent layout puts category, location and message id on one line, then the
		// message and the context each on their own CRLF line; NullLogFormatter keeps only the
		// message with a bare LF.
		Assert.Equal("Info Tests.Here M1\r\ntext\r\nctx\r\n", new TransparentLogFormatter("t").Format(dated));
		Assert.Equal("text\n", new NullLogFormatter("n").Format(dated));
		Assert.Contains("Message ID: M1", new DefaultLogFormatter("d").Format(dated));

		// Cleared so the next assertion sees only the warning.
		console.GetStringBuilder().Clear();
		Log.Configure(false, true, new NullLogFormatter("n"), new TransparentLogFormatter("t"));
		Log.WarningCategory.WriteMessage("plain", here);
		// The console output matches TransparentLogFormatter's layout, not NullLogFormatter's.
		Assert.Equal("Warning Tests.Here plain\r\n", console.ToString());
	}

	[Fact]
	public void ConfiguredFromXmlCategoriesShareOneFileTargetAndFilterLocations()
	{
		string file = dir["App.txt"];
		Log.Configure(Element(LoggingXml(file)));

		// Each target_ref xpath resolves to the one target instance that the TargetManager holds
		// for that id.
		Assert.Same(Log.DebugCategory.FindTarget("file"), Log.ErrorCategory.FindTarget("file"));
		Assert.Same(Log.InfoCategory.FindTarget("file"), Log.TargetManager.FindTarget("file"));
		// Warning's console ref has enabled='false', so no console target is attached to it.
		Assert.Null(Log.WarningCategory.FindTarget("console"));
		Assert.False(Log.DebugCategory.IsEnabled);

		// Debug is disabled in the XML, so this entry never reaches the file.
		Log.DebugCategory.WriteMessage("not written", new Location("Tests.Debug"));
		Log.InfoCategory.WriteMessage("shown", new Location("Tests.Visible"));
		// On the console only Tests.Visible passes: Tests.Hidden hits the exclude rule and
		// Other.Place fails the include rule. The file target has no filter, so it gets all three
		// entries.
		Log.InfoCategory.WriteMessage("kept out", new Location("Tests.Hidden"));
		Log.InfoCategory.WriteMessage("other place", new Location("Other.Place"));
		Log.WarningCategory.WriteMessage("warned", new Location("Tests.Warning"));
		Log.ErrorCategory.WriteMessage(new InvalidOperationException("broken", new ArgumentException("inner")), new Location("Tests.Error"));
		// Ends the XML configuration before the file is read back.
		Log.Configure(false, false);

		Assert.Equal("Info Tests.Visible shown\r\n", console.ToString());
		// A filter with only an include rule rejects names that don't match it; one with only an
		// exclude rule passes any name it doesn't exclude.
		LocationFilter filter = new LocationFilter();
		filter.Initialize(Element("<section><include><starts_with>Tests.</starts_with></include></section>"));
		Assert.False(filter.Passed("Other.Place"));
		filter.Initialize(Element("<section><exclude><ends_with>.Hidden</ends_with></exclude></section>"));
		Assert.True(filter.Passed("Other.Place"));
		string text = File.ReadAllText(file);
		Assert.DoesNotContain("not written", text);
		// The exception entry must hold the outer type and message, an INNER EXCEPTION marker and
		// the inner message.
		foreach (string expected in new[] { "shown", "kept out", "other place", "warned", "System.InvalidOperationException: broken", "INNER EXCEPTION", "inner" })
			Assert.Contains(expected, text);
		// "## " is the single formatter's header from the XML.
		Assert.StartsWith("## ", text);
	}

	[Fact]
	public void CategoriesAreFoundByNameAndAdded()
	{
		// GetCategory matches case-sensitively, so "warning" gives null, while GetCategoryIndex
		// ignores case, so "ERROR" gives 3.
		Assert.Same(Log.WarningCategory, Log.GetCategory("Warning"));
		Assert.Null(Log.GetCategory("warning"));
		Assert.Equal(3, Log.GetCategoryIndex("ERROR"));
		// A name already present, ignoring case, returns the existing index 1 instead of adding a
		// duplicate; a new name is appended at index 4.
		Assert.Equal(1, Log.AddCategory(new DefaultLogCategory("info", "x")));
		DefaultLogCategory audit = new DefaultLogCategory("Audit", "audit_logging_enabled");
		Assert.Equal(4, Log.AddCategory(audit));
		Assert.Same(audit, Log.GetCategory("Audit"));

		ConsoleLogTarget target = new ConsoleLogTarget("audit_console") { Formatter = new NullLogFormatter() };
		// Adding the target to a category also registers it with the shared TargetManager, so
		// FindTarget finds it by id.
		audit.AddTarget(target, null);
		Assert.Same(target, Log.TargetManager.FindTarget("audit_console"));
		// The proxy's info message must not reach the console; only the Audit target writes there,
		// which gives exactly "audited\n".
		Log.proxy.WriteInfoMessage("through the proxy", new Location("Tests.Proxy"));
		audit.WriteMessage("audited");
		Assert.Equal("audited\n", console.ToString());
	}

	[Fact]
	public void FileTargetsWriteSafelyInBinaryAndRollOverAtTheLimit()
	{
		SafeTextFileLogTarget safe = new SafeTextFileLogTarget(dir.Path, "Safe", "txt") { Formatter = new NullLogFormatter() };
		// Both writes go to the same file, one after the other.
		safe.Write(new LogEntry(null, "one", null, "Tests.A", "Info", true));
		safe.Write(new LogEntry(null, "two", null, "Tests.A", "Info", true));
		Assert.Equal("one\ntwo\n", File.ReadAllText(dir["Safe.txt"]));

		BinaryFileLogTarget binary = new BinaryFileLogTarget(dir.Path, "Entries");
		binary.Write(new LogEntry("B1", "first", "ctx", "Tests.B", "Error", true));
		binary.Write(new LogEntry("B2", "second", null, "Tests.B", "Info", true));
		// Released before the file is opened for reading; the file name has more after "Entries",
		// hence the wildcard.
		binary.Release();
		using (FileStream stream = File.OpenRead(Directory.GetFiles(dir.Path, "Entries*").Single()))
		{
			// Entries are stored one after another, and each Load call reads the next one from the
			// same stream.
			LogEntry first = (LogEntry)FilePersistence.Load(stream);
			LogEntry second = (LogEntry)FilePersistence.Load(stream);
			Assert.Equal(new[] { "B1", "first", "ctx", "Error" }, new[] { first.MessageId, first.Message, first.Context, first.Category });
			Assert.Equal("second", second.Message);
		}

		// A leading dot in the extension still gives Roll.log. With a limit of 10, the second
		// write moves the first entry into a Roll_(...) file and starts Roll.log afresh.
		TextFileLogTarget rolling = new TextFileLogTarget(dir.Path, "Roll", ".log", 10) { Formatter = new NullLogFormatter() };
		rolling.Write(new LogEntry(null, "first entry", null, "Tests.C", "Info", true));
		rolling.Write(new LogEntry(null, "second entry", null, "Tests.C", "Info", true));
		rolling.Release();
		Assert.Equal("second entry\n", File.ReadAllText(dir["Roll.log"]));
		string rolled = Directory.GetFiles(dir.Path, "Roll_(*).log").Single();
		Assert.Equal("first entry\n", File.ReadAllText(rolled));
	}

	[Fact]
	public void BaseLogConfiguredFromXmlKeepsEveryLine()
	{
		string file = dir["Base.txt"];
		// A separate BaseLog instance, not the static Log, configured from the same XML.
		BaseLog log = new BaseLog();
		log.Configure(Element(LoggingXml(file)));
		for (int i = 0; i < 3; i++)
		{
			log.WriteInfoMessage("info line {0}", new Location("Tests.Base"), i);
			log.WriteWarningMessage("warning line {0}", new Location("Tests.Base"), i);
			log.WriteErrorMessage("error line {0}", new Location("Tests.Base"), i);
		}
		Assert.Same(log.InfoCategory, log.GetCategory("Info"));
		Assert.NotNull(log.FindTarget("file"));
		// Targets are released on every category before the file is read.
		foreach (ILogCategory category in log.Category)
			category.ReleaseTargets();
		string text = File.ReadAllText(file);
		for (int i = 0; i < 3; i++)
			foreach (string kind in new[] { "info", "warning", "error" })
				Assert.Contains(kind + " line " + i, text);
	}

	[Fact]
	public void EventLogTargetWritesEntriesWithTheCategorysType()
	{
		// Points Mono's event log at a local store under the scratch directory instead of a system
		// log.
		Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir["eventlog"]);
		try
		{
			string logName = "BackendTests";
			string targets = string.Format(@"<target id='events' assembly='{0}' class='RALLAVIO.Logging.EventLogTarget'><configuration_section>
  <log_name>{1}</log_name><source_name>BackendTestsSource</source_name><target_machine_name>localhost</target_machine_name>
  <overwrite_as_needed>false</overwrite_as_needed><formatter_ref xpath=""/logging/formatters/formatter[@id='transparent']""/></configuration_section></target>
<target id='backup' assembly='{0}' class='RALLAVIO.Logging.EventLogTarget'><configuration_section>
  <log_name>BackupTests</log_name><source_name>BackupTestsSource</source_name><backup_and_cleanup>true</backup_and_cleanup><max_entries_before_backup>2</max_entries_before_backup>
  <overwrite_as_needed>false</overwrite_as_needed><formatter_ref xpath=""/logging/formatters/formatter[@id='transparent']""/></configuration_section></target>", LoggingAssembly, logName);
			// Adds two event log targets to Info through the extra target and target_ref
			// placeholders.
			Log.Configure(Element(LoggingXml(dir["Events.txt"], targets,
				@"<target_ref xpath=""/logging/targets/target[@id='events']""/><target_ref xpath=""/logging/targets/target[@id='backup']""/>")));
			Assert.NotNull(Log.TargetManager.FindTarget("events"));
			Log.InfoCategory.WriteMessage("an info entry", new Location("Tests.Event"));
			ILogTarget events = Log.TargetManager.FindTarget("events");
			// A Warning entry written straight to the target, without going through a category.
			events.Write(new LogEntry(null, "a warning entry", null, "Tests.Event", "Warning", true));

			using (EventLog eventLog = new EventLog(logName, "."))
			{
				EventLogEntry[] entries = eventLog.Entries.Cast<EventLogEntry>().ToArray();
				// Entries are read back in order; the entry type follows the entry's category,
				// Info giving Information and Warning giving Warning.
				Assert.Equal(2, entries.Length);
				Assert.Equal("Info Tests.Event an info entry\r\n", entries[0].Message);
				Assert.Equal(EventLogEntryType.Information, entries[0].EntryType);
				Assert.Equal(EventLogEntryType.Warning, entries[1].EntryType);
				Assert.Equal("BackendTestsSource", entries[1].Source);
			}

			// Mono's EventLogEntry cannot be serialized, so the backup fails: the entries stay,
			// and the failure is written once as an Error entry.
			events = Log.TargetManager.FindTarget("backup");
			// The backup target already holds the Info entry, so this write makes two, the
			// maximum. The next write attempts a backup first, which is why the Error entry comes
			// before "third".
			events.Write(new LogEntry(null, "second", null, "Tests.Event", "Info", true));
			events.Write(new LogEntry(null, "third", null, "Tests.Event", "Info", true));
			using (EventLog eventLog = new EventLog("BackupTests", "."))
			{
				EventLogEntry[] entries = eventLog.Entries.Cast<EventLogEntry>().ToArray();
				string[] expected = { "an info entry", "second", "BackupAndCleanupIfNeeded()", "third" };
				Assert.Equal(expected.Length, entries.Length);
				for (int i = 0; i < expected.Length; i++)
					Assert.Contains(expected[i], entries[i].Message);
				Assert.Equal(EventLogEntryType.Error, entries[2].EntryType);
			}
		}
		finally
		{
			// Backups are looked for in the current directory and removed whatever the outcome,
			// and the event log variable is cleared afterwards.
			foreach (string backup in Directory.GetFiles(".", "BackupTests_*.evlog"))
				File.Delete(backup);
			Log.Configure(false, false);
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
		}
	}

	[Fact]
	public void PrivateMsmqTargetSendsTheEntryToItsQueue()
	{
		// A GUID makes the queue name, and the mutex named after it, unique to this run.
		string queueBase = "backend_tests_" + Guid.NewGuid().ToString("N");
		// XmlConfig builds the target from the element, and the id attribute becomes its Id.
		PrivateMsmqLogTarget target = (PrivateMsmqLogTarget)new XmlConfig(Element(string.Format(
			"<t id='queue' assembly='{0}' class='RALLAVIO.Logging.PrivateMsmqLogTarget'><configuration_section><queue_name_base>{1}</queue_name_base><recoverable_messages>false</recoverable_messages></configuration_section></t>",
			LoggingAssembly, queueBase))).GetObject<ILogTarget>("/t");
		Assert.Equal("queue", target.Id);
		LogEntry sent = new LogEntry("Q1", "queued message", "ctx", "Tests.Queue", "Error", true);
		target.Write(sent);
		target.Release();

		using (MessageQueue queue = new MessageQueue(System.Net.Dns.GetHostName() + @"\Private$\" + queueBase))
		{
			Message message = queue.Receive(TimeSpan.FromSeconds(20));
			// The body is read back with the binary formatter as a LogEntry.
			message.Formatter = new BinaryMessageFormatter();
			LogEntry received = (LogEntry)message.Body;
			Assert.Equal(new[] { "Q1", "queued message", "ctx", "Tests.Queue", "Error" },
				new[] { received.MessageId, received.Message, received.Context, received.Location, received.Category });
			// The label is the entry time, then the category, then the message id.
			Assert.Equal(sent.Time.ToString("yyyy-MM-dd HH:mm:ss") + " Error Q1", message.Label);

			// A writer that ended while holding the mutex named after the queue leaves it
			// abandoned: the next write takes it, sends and releases it.
			System.Threading.Thread other = new System.Threading.Thread(() => new System.Threading.Mutex(false, queueBase).WaitOne(0));
			other.Start();
			other.Join();
			PrivateMsmqLogTarget direct = new PrivateMsmqLogTarget(queueBase);
			direct.Write(sent);
			direct.Release();
			message = queue.Receive(TimeSpan.FromSeconds(20));
			message.Formatter = new BinaryMessageFormatter();
			Assert.Equal("queued message", ((LogEntry)message.Body).Message);
			bool taken = false;
			// After the write the mutex must be free again, so a fresh thread gets it within one
			// second.
			other = new System.Threading.Thread(() => taken = new System.Threading.Mutex(false, queueBase).WaitOne(1000));
			other.Start();
			other.Join();
			Assert.True(taken);
		}
	}
}
