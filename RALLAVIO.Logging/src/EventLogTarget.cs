/*
 * Writes formatted log entries to a Windows event log. Initialize reads the target's settings and
 * registers the event source with the configured log under a machine-wide named mutex. It then
 * opens the EventLog and applies the overflow and size settings; nothing is written until it has
 * run. Write formats an entry and maps its category to an entry type. It may save and clear a full
 * log first, then writes under the per-instance mutex created in the constructor.
 */
using System;
using System.Diagnostics;
using System.Text;
using RALLAVIO.Configuration;
using RALLAVIO.Common;
using RALLAVIO.Logging;
using System.Xml;

namespace RALLAVIO.Logging
{
	////		<logTarget files="EventLogTarget.cs;LogTargetBase.cs">
	////			<config>
	////				<log_name>ESP2Portal</log_name>
	////				<source_name>StoreToolsSource</source_name>
	////				<target_machine_name>.</target_machine_name>
	////				<backup_and_cleanup>false</backup_and_cleanup>
	////				<log_max_size_kb>100</log_max_size_kb>
	////				<overwrite_as_needed>true</overwrite_as_needed>
	////				<max_entries_before_backup>20</max_entries_before_backup>
	////				
	////				<formatter_ref xpath=".." />
	////			</config>
	////		</logTarget>
	public class EventLogTarget : LogTargetBase, ILogTarget, IConfigurationObject, IDisposable
	{
		/// <summary>
		/// This machine-wide lock name is shared by every instance for source registration and
		/// backup. It is separate from the m_Access mutex.
		/// </summary>
		protected const string m_sSyncName = "RALLAVIO.EventLogTarget";
		protected string m_sLogName; // AKA Log
		protected string m_sId;
		protected ILogFormatter m_formatter;
		protected string m_sSource;
		protected string m_sTrgMachineName;
		protected bool m_bBackupAndCleanup;
		protected bool m_bOverwriteAsNeeded;
		protected EventLog m_elog = null;
		/// <summary>
		/// -1 means the setting is absent, and the log's own maximum size is then left unchanged.
		/// </summary>
		protected int m_nMaxSize = -1;
		protected int m_nMaxEntries = -1;

		/// <summary>
		/// With a null name the mutex is unnamed, so it orders writes only through this instance.
		/// The mutex keeps the name given here even if Initialize later reads another log_name.
		/// </summary>
		public EventLogTarget()
		{
			m_sLogName = null;
			CreateMutex(m_sLogName);
		}
		
		public EventLogTarget( string sLogName)
		{
			m_sLogName = sLogName;
			CreateMutex(m_sLogName);
		}

		public void Release()
		{

		}

		public void Initialize(XmlElement config_props_elem)
		{
			XmlConfig config = new XmlConfig(config_props_elem);
			m_sId = config.GetString("parent::*/@id", string.Empty);
			string sXpath = config.GetString("formatter_ref/@xpath");
			m_formatter = (ILogFormatter)config.GetConfigObject(sXpath);
			m_sSource = config.GetString("source_name");
			m_sLogName = config.GetString("log_name");
			m_sTrgMachineName = config.GetString("target_machine_name", ".");
			m_nMaxSize = config.GetInt("log_max_size_kb", -1);
			m_bBackupAndCleanup = config.GetBoolean("backup_and_cleanup", false);
			m_nMaxEntries = config.GetInt("max_entries_before_backup", -1);
			m_bOverwriteAsNeeded = config.GetBoolean("overwrite_as_needed", true);

			// "localhost" becomes ".", the name the EventLog API uses for the local machine; the
			// comparison ignores case.
			if(m_sTrgMachineName.ToLower() == "localhost")
			{
				m_sTrgMachineName = ".";
			}
			using(new MutexLock(m_sSyncName, true))
			{
				// A source belongs to one log, so a source already registered to another log stops
				// initialization with an exception; log names are compared ignoring case. The
				// check and the creation run under one lock.
				if(EventLog.SourceExists(m_sSource, m_sTrgMachineName))	
				{
					string sLogName = EventLog.LogNameFromSourceName(m_sSource, m_sTrgMachineName);
					if(sLogName.ToLower() != m_sLogName.ToLower())
					{
						throw new Exception(string.Format("Event Log Source Name: {0} already assigned to the {1} log instead of {2} log", m_sSource, sLogName, m_sLogName));
					}
				}
				if(! EventLog.SourceExists(m_sSource, m_sTrgMachineName))
				{
					EventSourceCreationData source_data = new EventSourceCreationData(m_sSource, m_sLogName);
					source_data.MachineName = m_sTrgMachineName;
					EventLog.CreateEventSource(source_data);
				}
			}

			m_elog = new EventLog(m_sLogName, m_sTrgMachineName, m_sSource);
			if(m_bOverwriteAsNeeded)
			{
				// Retention days are passed as 0 because OverwriteAsNeeded does not use them.
				m_elog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
			}
			if(m_nMaxSize >= 0)
			{
				m_elog.MaximumKilobytes = m_nMaxSize;
			}
		}

		public ILogFormatter Formatter
		{
			get
			{
				return m_formatter;
			}
			set
			{
				m_formatter = value;
			}
		}

		public void Write(LogEntry le)
		{
			string sLogMsg;
			EventLogEntryType type;
			sLogMsg = m_formatter.Format(le);
			// Only the exact names Warning and Error map to those types. Any other category,
			// including a differently cased one, is written as Information.
			if(le.Category == "Warning")
			{
				type = EventLogEntryType.Warning;
			}
			else if(le.Category == "Error")
			{
				type = EventLogEntryType.Error;
			}
			else
			{
				type = EventLogEntryType.Information;
			}
			BackupAndCleanupIfNeeded();
			WriteToLog(sLogMsg, type);
		}

		protected void WriteToLog(string sLogMsg, EventLogEntryType type)
		{
			try
			{
				// An abandoned mutex is still taken, so the finally block always releases a held
				// mutex. If Initialize never ran, or Dispose closed the log, nothing is written.
				WaitForMutex();
				if(m_elog != null)
				{
					m_elog.WriteEntry(sLogMsg, type);
				}
			}
			finally
			{
				m_Access.ReleaseMutex();
			}
		}

		protected void BackupAndCleanupIfNeeded()
		{
			Exception ex = null;
			using(new MutexLock(m_sSyncName, true))
			{
				// With max_entries_before_backup unset the limit stays -1, so once
				// backup_and_cleanup is on, every write saves and clears the log.
				if(m_bBackupAndCleanup && (m_elog.Entries.Count >= m_nMaxEntries))
				{
					try
					{
						DateTime dtNow = DateTime.Now;
						EventLogEntry[] entries = new EventLogEntry[m_elog.Entries.Count];
						m_elog.Entries.CopyTo(entries, 0);
						// The file name is the log name plus the local time without zero padding:
						// 9 hours, 7 minutes and 3 seconds appear as 9_7_3.
						FilePersistence.Save(
							entries, 
							string.Format(
							"{0}_({1}-{2}-{3} {4}_{5}_{6}).evlog", 
							m_sLogName, 
							dtNow.Year, dtNow.Month, dtNow.Day, 
							dtNow.Hour, dtNow.Minute, dtNow.Second));
					}
					catch(Exception e)
					{
						ex = e;
					}
					finally
					{
						// The log is cleared only when the save succeeded, so a failed backup
						// keeps those entries.
						if(ex == null)
							m_elog.Clear();
					}
				}
			}
			// The failure is reported only after the mutex is released, and straight to the log, so
			// a backup that keeps failing is not tried again for its own report.
			if(ex != null)
			{
				LogEntry le = new LogEntry(true);
				le.Message = ex.Message;
				le.Context = ex.StackTrace;
				le.Location = "RALLAVIO.LogTargets.EventLogTarget.BackupAndCleanupIfNeeded()";
				le.Category = "Error";
				WriteToLog(m_formatter.Format(le), EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// After Dispose, WriteToLog skips writing.
		/// </summary>
		public void Dispose()
		{
			if(m_elog != null)
			{
				m_elog.Close();
				m_elog = null;
			}
		}

		public string Id
		{
			get
			{
				return m_sId;
			}
			set
			{
				m_sId = value;
			}
		}

		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
		{
			return null;
		}
	}
}
