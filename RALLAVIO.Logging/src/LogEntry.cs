/*
 * Serializable record of one log message and the context it was raised in: time, category,
 * location, machine, process, thread, message id, message and context. When bInitWithCommonInfo is
 * true, the constructors take process data from Log, the cached host name, and the current
 * thread's id and name. When it is false they store sentinels instead. The two constructors with
 * that flag stamp the local time at creation. ISerializable stores each field under a named key,
 * and the deserializing constructor and GetObjectData must use the same keys. ThreadTag builds the
 * thread text that formatters print.
 */
using System;
using System.Net;
using System.Threading;
using System.Runtime.Serialization;
using RALLAVIO.Common;

namespace RALLAVIO.Logging
{

	/// <summary>
	/// log entry class
	/// </summary>
	[Serializable]
	public class LogEntry : ISerializable
	{

		//
		// constructors
		//
		public LogEntry()
		{
			// Only three fields are set here. The time stays DateTime.MinValue, the thread id
			// stays 0 rather than -1, and the other strings stay null.
			m_sProcessName = null;
			m_nProcessId = -1;
			m_sContext = null;
		}

		public LogEntry(bool bInitWithCommonInfo)
		{
			if (bInitWithCommonInfo)
			{
				// Reading Log's properties runs its static constructor on first use, which sets up
				// the default text-file target. The values are empty or -1 when Log.UseProcessInfo
				// is false.
				m_sProcessName = Log.ProcessName;
				m_nProcessId = Log.ProcessId;
				// The host name comes from a static field filled once by Dns.GetHostName, not
				// looked up for each entry.
				m_sMachineName = m_sHostName;
				// This is the operating-system thread id, not Thread.ManagedThreadId.
				m_nThreadId = AppDomain.GetCurrentThreadId();
				m_sThreadName = Thread.CurrentThread.Name;
			}
			else
			{
				// Here the process name is an empty string, while the parameterless constructor
				// leaves it null.
				m_sProcessName = string.Empty;
				m_nProcessId = -1;
				m_sMachineName = null;
				m_nThreadId = -1;
				m_sThreadName = null;
			}
			// Local time, not UTC, so entries carry the machine's time zone.
			m_time = DateTime.Now;
			m_sCategory = null;
			m_sLocation = null;
			m_sMessage = null;
			m_sMessageId = null;
			m_sContext = null;
		}

		/// <summary>
		/// Same capture rules as the single-flag constructor, with the caller's text fields stored
		/// as given, nulls included.
		/// </summary>
		public LogEntry(string sMsgId, string sMessage, string sContext, string sLocation, string sCategory, bool bInitWithCommonInfo)
		{
			if (bInitWithCommonInfo)
			{
				m_sProcessName = Log.ProcessName;
				m_nProcessId = Log.ProcessId;
				m_sMachineName = m_sHostName;
				m_nThreadId = AppDomain.GetCurrentThreadId();
				m_sThreadName = Thread.CurrentThread.Name;
			}
			else
			{
				m_sProcessName = string.Empty;
				m_nProcessId = -1;
				m_sMachineName = null;
				m_nThreadId = -1;
				m_sThreadName = null;
			}
			m_time = DateTime.Now;
			m_sCategory = sCategory;
			m_sLocation = sLocation;
			m_sMessage = sMessage;
			m_sMessageId = sMsgId;
			m_sContext = sContext;
		}

		//
		// properties
		//
		public DateTime Time
		{
			get
			{
				return m_time;
			}
			set
			{
				m_time = value;
			}
		}
      
		public string Category
		{
			get
			{
				return m_sCategory;
			}
			set
			{
				m_sCategory = value;
			}
		}

		public string Location
		{
			get
			{
				return m_sLocation;
			}
			set
			{
				m_sLocation = value;
			}
		}

		public string MachineName
		{
			get
			{
				return m_sMachineName;
			}
			set
			{
				m_sMachineName = value;
			}
		}

		public string ProcessName
		{
			get
			{
				return m_sProcessName;
			}
			set
			{
				m_sProcessName = value;
			}
		}

		public int ProcessId
		{
			get
			{
				return m_nProcessId;
			}
			set
			{
				m_nProcessId = value;
			}
		}

		public int ThreadId
		{
			get
			{
				return m_nThreadId;
			}
			set
			{
				m_nThreadId = value;
			}
		}

		public string ThreadName
		{
			get
			{
				return m_sThreadName;
			}
			set
			{
				m_sThreadName = value;
			}
		}

		public string MessageId
		{
			get
			{
				return m_sMessageId;
			}
			set
			{
				m_sMessageId = value;
			}
		}

		public string Message
		{
			get
			{
				return m_sMessage;
			}
			set
			{
				m_sMessage = value;
			}
		}

		public string Context
		{
			get
			{
				return m_sContext;
			}
			set
			{
				m_sContext = value;
			}
		}

		public string ThreadTag
		{
			get
			{
				// A name of only whitespace counts as absent. Id 12 named "Worker" gives "Thread
				// ID: 12, Thread Name: Worker", and id 12 named "  " gives "Thread ID: 12".
				if (ThreadName == null || ThreadName.Trim() == string.Empty)
				{
					// there is only ID in the tag
					return "Thread ID: " + ThreadId.ToString();
				} // else there is also a name string in the tag
				return string.Format("Thread ID: {0}, Thread Name: {1}", ThreadId, ThreadName );
			}
		}

		//
		// data members
		//
		protected DateTime m_time;
		protected string m_sCategory;
		protected string m_sLocation;

		protected string m_sMessage;

		protected string m_sMachineName;
		protected int m_nThreadId;
		protected string m_sThreadName;

		protected string m_sProcessName;
		protected int m_nProcessId;

		protected string m_sMessageId;
		protected string m_sContext;

		//
		// static data
		//
		protected static string m_sHostName = Dns.GetHostName();

		/// <summary>
		/// Runtime serialization calls this constructor. Each key must match one written in
		/// GetObjectData; a missing key makes SerializationInfo throw SerializationException.
		/// </summary>
		public LogEntry(SerializationInfo info, StreamingContext context)
		{
			m_time = info.GetDateTime("m_time");
			m_sCategory = info.GetString("m_sCategory");
			m_sLocation = info.GetString("m_sLocation");

			m_sMachineName = info.GetString("m_sMachineName");
			m_sProcessName = info.GetString("m_sProcessName");
			m_nProcessId = info.GetInt32("m_nProcessId");
			m_nThreadId = info.GetInt32("m_nThreadId");
			m_sThreadName = info.GetString("m_sThreadName");
			m_sMessageId = info.GetString("m_sMessageId");

			m_sMessage = info.GetString("m_sMessage");
			m_sContext = info.GetString("m_sContext");
		}

		/// <summary>
		/// Writes all eleven fields under their field names. Renaming a key here or in the
		/// constructor above breaks reading entries written with the old key.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("m_time", m_time);
			info.AddValue("m_sCategory", m_sCategory);
			info.AddValue("m_sLocation", m_sLocation);
			info.AddValue("m_sMachineName", m_sMachineName);
			info.AddValue("m_sProcessName", m_sProcessName);
			info.AddValue("m_nProcessId", m_nProcessId);
			info.AddValue("m_nThreadId", m_nThreadId);
			info.AddValue("m_sThreadName", m_sThreadName);
			info.AddValue("m_sMessageId", m_sMessageId);
			info.AddValue("m_sMessage", m_sMessage);
			info.AddValue("m_sContext", m_sContext);
		}
	}
}
