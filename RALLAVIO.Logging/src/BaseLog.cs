/*
 * Routes log messages to four named categories and also provides a small standalone file logger.
 * BaseLog starts with Debug, Info, Warning and Error at indexes 0 to 3 and attaches one shared
 * text-file target to all of them. Each Configure overload first releases and clears every
 * category's targets, then either attaches new shared text-file and console targets without
 * location filters or replaces categories from XML. The Write*Message methods pick a category by
 * fixed index and hand the call on. DebugDebugLog writes its own records to a file beside the
 * entry assembly, with a named mutex making writers take turns.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using RALLAVIO.Logging;
using RALLAVIO.Common;
using RALLAVIO.Configuration;
using System.Xml;

namespace RALLAVIO.Logging
{
	////		<logger files="Log.cs">
	//// COPY THIS CONFIurATION FROM HERE --!>
	////			<config>
	////				<IsCategoryEnabledMethod>
	////					TransparentLogFormatter_DebugInfoErrors.IsCategoryEnabled("Debug")
	////				</IsCategoryEnabledMethod>
	////				<categories>
	////					<category files="DefaultLogCategory.cs" type="triple">
	////						<config>
	////							<name>Debug</name>
	////							<is_enabled_by_key>debug_logging_enabled</is_enabled_by_key>
	////							
	////							<logTargetRef>
	////								<logTargetId>text_file_output</logTargetId>
	////								<logLocationFilterId ref="xpath">../../../../../ConfigurationManager/locationFilters/locationFilter[@id='a']</logLocationFilterId>
	////							</logTargetRef>
	////							<logTargetRef>
	////								<logTargetId>OK_WITH_NO_STACK_TRACE_console_output</logTargetId>
	////								<logLocationFilterId ref="xpath">../../../../../ConfigurationManager/locationFilters/locationFilter[@id='b']</logLocationFilterId>
	////							</logTargetRef>
	////							
	////						</config>
	////					</category>
	////					<category files="DefaultLogCategory.cs" type="triple">
	////						<config>
	////							<name>Info</name>
	////							<is_enabled_by_key>info_logging_enabled</is_enabled_by_key>
	////							
	////							<logTargetRef>
	////								<logTargetId>event_log</logTargetId>
	////							</logTargetRef>
	////							
	////							<logTargetRef>
	////								<logTargetId>text_file_output</logTargetId>
	////							</logTargetRef>
	////						</config>
	////					</category>
	////					<category files="DefaultLogCategory.cs" type="triple">
	////						<config>
	////							<name>Warning</name>
	////							<is_enabled_by_key>warning_logging_enabled</is_enabled_by_key>
	////							
	////							<logTargetRef>
	////								<logTargetId>event_log</logTargetId>
	////							</logTargetRef>
	////							
	////							<logTargetRef>
	////								<logTargetId>text_file_output</logTargetId>
	////							</logTargetRef>
	////						</config>
	////					</category>
	////					<category files="DefaultLogCategory.cs" type="triple">
	////						<config>
	////							<name>Error</name>
	////							<is_enabled_by_key>error_logging_enabled</is_enabled_by_key>
	////							
	////							<logTargetRef>
	////								<logTargetId>event_log</logTargetId>
	////							</logTargetRef>
	////							
	////							<logTargetRef>
	////								<logTargetId>text_file_output</logTargetId>
	////							</logTargetRef>
	////						</config>
	////					</category>
	////				</categories>
	////			</config>
	//// COPY THIS CONFIurATION TO HERE <!--------
	////		</logger>

	

	internal class DebugDebugLog
	{
		protected string m_sContext;
		/// <summary>
		/// The directory and file stem come from the entry assembly's path in the constructor; the
		/// log path joins them with a backslash and adds ".log".
		/// </summary>
		protected string m_sLogDir;
		protected string m_sLogFileNameBase;
		protected bool m_bEnabled;
		/// <summary>
		/// The mutex is named after the file stem, so every process whose entry assembly has the
		/// same file name shares this lock and takes turns on the same file.
		/// </summary>
		protected Mutex m_Access = null;

		public bool Enabled
		{
			get
			{
				return m_bEnabled;
			}
			set
			{
				m_bEnabled = value;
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
		
		/// <summary>
		/// Any mutex this object already holds is closed first. Mutex(false, name) opens the system
		/// mutex of that name, or creates it unowned.
		/// </summary>
		protected void SetMutex(string sName)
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
		/// With no entry assembly the log goes to DebugDebug.log in the current directory.
		/// Otherwise the path is cut at its last backslash: C:\app\tool.exe gives the stem
		/// tool.exe_DebugDebug and the directory C:\app.
		/// </summary>
		public DebugDebugLog(string sContext, bool bEnabled)
		{
			m_sContext = sContext;
			m_bEnabled = bEnabled;
			Assembly assm = Assembly.GetEntryAssembly();
			if(assm == null)
			{
				m_sLogFileNameBase = "DebugDebug";
				m_sLogDir = ".";
			}
			else
			{
				string sLocation = assm.Location;
				int nPos = sLocation.LastIndexOf("\\");
				m_sLogFileNameBase = sLocation.Substring(nPos +1) + "_DebugDebug";
				m_sLogDir = sLocation.Substring(0, nPos);
			}
			SetMutex(m_sLogFileNameBase);
		}

		/// <summary>
		/// Returns at once when disabled, before any time or thread lookups. The record is built
		/// outside the lock; only the size check, roll-over and append run while the mutex is held.
		/// </summary>
		public void Write(string sMsg, string sLocation)
		{
			if(! m_bEnabled)
			{
				return;
			}
			string sCurrentTime, sThreadId, sData, sFilepath;
			DateTime dtNow = DateTime.Now; 
			sCurrentTime = dtNow.ToString("G");
			// An unnamed thread (null or blank name) is tagged by its OS thread id. If that call
			// throws, the managed thread's hash code is used instead.
			if(Thread.CurrentThread.Name == null || Thread.CurrentThread.Name.Trim() == "")
			{
				try
				{
					sThreadId = "ID: " + AppDomain.GetCurrentThreadId().ToString();
				}
				catch (Exception)
				{
					sThreadId = "Hash Code: " + Thread.CurrentThread.GetHashCode().ToString();
				}
			}
			else
			{
				sThreadId = "Name: " + Thread.CurrentThread.Name;
			}
			// Each record starts with a blank line and puts context, thread, location and message
			// on separate indented lines.
			sData = "\n" + sCurrentTime 
				+ "\n    Context: " + m_sContext
				+ "\n    Thread " + sThreadId
				+ "\n    Location: " + sLocation 
				+ "\n    " + sMsg 
				+ "\n";
			m_Access.WaitOne();
			// Any exception from the size check, rename or append is caught and ignored, so the
			// message is lost and the caller is not told.
			try
			{
				sFilepath = m_sLogDir + "\\" + m_sLogFileNameBase + ".log";
				// Once the file reaches 200000 bytes it is renamed with the write's time in its
				// name, and the append below starts a fresh file. Slashes and colons in the "G"
				// time become dashes and underscores so the name is a valid file name.
				if(File.Exists(sFilepath))
				{
					FileInfo file = new FileInfo(sFilepath);
					if(file.Length >= 200000)
					{
						string sNewFilePath = m_sLogDir + "\\" 
								+ m_sLogFileNameBase 
								+ "_(" 
								+ sCurrentTime.Replace('/', '-').Replace(':', '_')
								+ ").log";
						File.Move(sFilepath, sNewFilePath);
					}
				}
				using( TextWriter tw = File.AppendText(sFilepath))
				{
					tw.WriteLine(sData);
				}
			}
			catch(Exception)
			{				
			}
			m_Access.ReleaseMutex();
		}

		public void Write(string sMsg)
		{
			Write(sMsg, Location.OneLevelUp);
		}
	}

	/// <summary>
	/// Categories live in m_cats by position. The Debug, Info, Warning and Error properties and the
	/// Write*Message methods read indexes 0 to 3, whatever category sits there.
	/// </summary>
	public class BaseLog : ILogProxy
	{
		protected LogCategoryCollection m_cats = new LogCategoryCollection();
		protected string m_sProcessName = string.Empty;
		/// <summary>
		/// -1 means the process name and id have not been fetched yet; the first read with process
		/// info on fills both together.
		/// </summary>
		protected int m_nProcessId = -1;
		protected bool m_bUseProcessInfo = true;


		/// <summary>
		/// Each default category gets its display name plus the matching defs key. Configure(true,
		/// false) then leaves a new instance logging to the text file target only.
		/// </summary>
		public BaseLog()
		{	
			m_cats.Insert(0, new DefaultLogCategory("Debug", defs.debug_logging_enabled));
			m_cats.Insert(1, new DefaultLogCategory("Info", defs.info_logging_enabled));
			m_cats.Insert(2, new DefaultLogCategory("Warning", defs.warning_logging_enabled));
			m_cats.Insert(3, new DefaultLogCategory("Error", defs.error_logging_enabled));
			Configure(true, false);
		}
		
		public bool UseProcessInfo
		{
			get
			{
				return m_bUseProcessInfo;
			}
			// Turning process info on fetches the name and id once, if they are still unset.
			// Turning it off keeps the cached values, so switching back on needs no new lookup.
			set
			{
				m_bUseProcessInfo = value;
				if(m_bUseProcessInfo && m_nProcessId == -1)
				{
					m_sProcessName = Process.GetCurrentProcess().ProcessName;
					m_nProcessId = Process.GetCurrentProcess().Id;
				}
			}
		}
		
		/// <summary>
		/// With process info off this returns an empty string, and ProcessId returns -1, without
		/// touching the cache.
		/// </summary>
		public string ProcessName
		{
			get
			{
				if(m_bUseProcessInfo)
				{
					if(m_nProcessId == -1)
					{
						m_sProcessName = Process.GetCurrentProcess().ProcessName;
						m_nProcessId = Process.GetCurrentProcess().Id;
					}
					return m_sProcessName;
				}
				else
				{
					return string.Empty;
				}
			}
		}

		public int ProcessId
		{
			get
			{
				if(m_bUseProcessInfo)
				{
					if(m_nProcessId == -1)
					{
						m_sProcessName = Process.GetCurrentProcess().ProcessName;
						m_nProcessId = Process.GetCurrentProcess().Id;
					}
					return m_nProcessId;
				}
				else
				{
					return -1;
				}
			}
		}

		/// <summary>
		/// Each category is asked to release its targets before its target list is emptied.
		/// </summary>
		protected void ClearTargets()
		{
			foreach(ILogCategory log_category in m_cats)
			{
				log_category.ReleaseTargets();
				log_category.ClearTargets();
			}
		}

		/// <summary>
		/// One formatter, one text file target and one console target are built, and the same
		/// instances are added to every category, so all four categories write through shared
		/// objects. Passing false for both leaves every category with no targets.
		/// </summary>
		public void Configure(bool bUseTextFileTarget, bool bUseConsoleTarget)
		{
			ClearTargets();
			ILogFormatter common_formatter = new DefaultLogFormatter("Default");
			if(bUseTextFileTarget)
			{
				ILogTarget common_target = new TextFileLogTarget();
				common_target.Formatter = common_formatter;
				foreach(ILogCategory log_category in m_cats)
				{
					///// I don't want any location filter here. All Logs have to make it into the text file...
					log_category.AddTarget(common_target, null);
				}
			}
			if(bUseConsoleTarget)
			{
				ILogTarget console_target = new ConsoleLogTarget();
				console_target.Formatter = common_formatter;
				foreach(ILogCategory log_category in m_cats)
				{
					log_category.AddTarget(console_target, null);
				}
			}
		}

		public void Configure(bool bUseTextFileTarget, bool bUseConsoleTarget, ILogFormatter formatter)
		{
			ClearTargets();
			if(bUseTextFileTarget)
			{
				ILogTarget common_target = new TextFileLogTarget();
				common_target.Formatter = formatter;
				foreach(ILogCategory log_category in m_cats)
				{
					///// I don't want any location filter here. All Logs have to make it into the text file...
					log_category.AddTarget(common_target, null);
				}
			}
			if(bUseConsoleTarget)
			{
				ILogTarget console_target = new ConsoleLogTarget();
				console_target.Formatter = formatter;
				foreach(ILogCategory log_category in m_cats)
				{
					log_category.AddTarget(console_target, null);
				}
			}
		}

		/// <summary>
		/// Each target gets its own formatter. A formatter may be null when its target is not
		/// requested, since it is then never used.
		/// </summary>
		public void Configure(bool bUseTextFileTarget, bool bUseConsoleTarget, ILogFormatter text_file_formatter, ILogFormatter console_formatter)
		{
			ClearTargets();
			if(bUseTextFileTarget)
			{
				ILogTarget common_target = new TextFileLogTarget();
				common_target.Formatter = text_file_formatter;
				foreach(ILogCategory log_category in m_cats)
				{
					///// I don't want any location filter here. All Logs have to make it into the text file...
					log_category.AddTarget(common_target, null);
				}
			}
			if(bUseConsoleTarget)
			{
				ILogTarget console_target = new ConsoleLogTarget();
				console_target.Formatter = console_formatter;
				foreach(ILogCategory log_category in m_cats)
				{
					log_category.AddTarget(console_target, null);
				}
			}
		}
		
		/// <summary>
		/// Categories are taken in the order their id attributes appear and overwrite m_cats by
		/// position: the first configured category replaces index 0 and so becomes DebugCategory,
		/// whatever its id. All old targets are released first, and categories beyond the
		/// configured count stay with empty target lists.
		/// </summary>
		public void Configure(XmlElement logging)
		{
			ClearTargets();
			XmlConfig config = new XmlConfig(logging);
			string [] asCatNames = config.GetStrings("//logging/categories/category/@id");
			for(int i = 0; i < asCatNames.Length; i++)
			{
				// Each id goes into an XPath predicate to fetch that category's configuration
				// object.
				IConfigurationObject log_category = config.GetConfigObject(string.Format("//logging/categories/category[@id='{0}']", asCatNames[i]));
				////	Casting box just for compile time checking.
				m_cats[i] = (ILogCategory)log_category;
			}
		}

		/// <summary>
		/// Loads the whole file and passes its root element to the XML overload; load errors from
		/// XmlDocument reach the caller.
		/// </summary>
		public void Configure(string sConfigFile)
		{
			XmlDocument domConfig = new XmlDocument();
			domConfig.Load(sConfigFile);
			Configure(domConfig.DocumentElement);
		}
		
		/// <summary>
		/// The XPath picks the logging element inside the file; a node that is not an element makes
		/// the cast throw.
		/// </summary>
		public void Configure(string sConfigFile, string sXpathLoggingNode)
		{
			XmlDocument domConfig = new XmlDocument();
			domConfig.Load(sConfigFile);
			XmlElement elem_logging = (XmlElement) domConfig.SelectSingleNode(sXpathLoggingNode);
			Configure(elem_logging);
		}

		/// <summary>
		/// Returns whatever sits at index 0; after XML configuration that is the first category
		/// listed.
		/// </summary>
		public ILogCategory DebugCategory
		{
			get
			{
				return m_cats[0];
			}
		}

		public ILogCategory InfoCategory
		{
			get
			{
				return m_cats[1];
			}
		}

		public ILogCategory WarningCategory
		{
			get
			{
				return m_cats[2];
			}
		}

		public ILogCategory ErrorCategory
		{
			get
			{
				return m_cats[3];
			}
		}

		public LogCategoryCollection Category
		{
			get
			{
				return m_cats;
			}
		}
		
		/// <summary>
		/// Matches names exactly, case included, and returns the first hit or null.
		/// GetCategoryIndex below ignores case.
		/// </summary>
		public ILogCategory GetCategory(string sCategoryName)
		{
			int nCount = m_cats.Count;
			for(int i=0; i<nCount; i++)
			{
				if(m_cats[i].CategoryName == sCategoryName)
				{
					return m_cats[i];
				}
			}
			return null;
		}
		
		/// <summary>
		/// Compares ignoring case and returns the first matching index, or -1. A null name throws
		/// on ToLower.
		/// </summary>
		public int GetCategoryIndex(string sCategoryName)
		{
			sCategoryName = sCategoryName.ToLower();
			int nCount = m_cats.Count;
			for(int i=0; i<nCount; i++)
			{
				if(string.Compare(m_cats[i].CategoryName, sCategoryName, true) == 0)
				{
					return i;
				}
			}
			return -1;
		}
		
		/// <summary>
		/// Names are unique ignoring case: adding "debug" while Debug is at index 0 adds nothing
		/// and returns 0. A new name is appended and its new index returned.
		/// </summary>
		public int AddCategory(ILogCategory cat)
		{
			int nIndex;
			nIndex = GetCategoryIndex(cat.CategoryName);
			if(nIndex < 0)
			{
				return m_cats.Add(cat);
			}
			else
			{
				return nIndex;
			}
		}

		#region ILogProxy Members
		
		///// INFO Message with a message id to trigger localization if so configured down the road:
		public void WriteInfoMessage(string sMessage, Location location, params object [] message_args)
		{
			// Each writer forwards to the category at the fixed index for its level; message_args
			// pass through unchanged.
			InfoCategory.WriteMessage(sMessage, location, message_args);
		}

		public void WriteInfoMessage(string sMsgId, string sMessage, Location location, params object [] message_args)
		{
			InfoCategory.WriteMessage(sMsgId, sMessage, location, message_args);
		}


		///// ERROR Message with a message id to trigger localization if so configured down the road:
		public void WriteErrorMessage(Exception ex, Location location, bool bAppendStackTrace)
		{
			ErrorCategory.WriteMessage(ex, location, bAppendStackTrace);
		}

		public void WriteErrorMessage(string sMsgId, Exception ex, Location location, bool bAppendStackTrace)
		{
			ErrorCategory.WriteMessage(sMsgId, ex, location, bAppendStackTrace);
		}

		public void WriteErrorMessage(string sMessage, Location location, params object [] message_args)
		{
			ErrorCategory.WriteMessage(sMessage, location, message_args);
		}

		public void WriteErrorMessage(string sMsgId, string sMessage, Location location, params object [] message_args)
		{
			ErrorCategory.WriteMessage(sMsgId, sMessage, location, message_args);
		}


		///// WARNING Message with a message id to trigger localization if so configured down the road:
		public void WriteWarningMessage(string sMessage, Location location, params object [] message_args)
		{
			WarningCategory.WriteMessage(sMessage, location, message_args);
		}

		public void WriteWarningMessage(string sMsgId, string sMessage, Location location, params object [] message_args)
		{
			WarningCategory.WriteMessage(sMsgId, sMessage, location, message_args);
		}



		///// DEBUG Message with a message id to trigger localization if so configured down the road:
		public void WriteDebugMessage(string sMessage, Location location, params object [] message_args)
		{
			DebugCategory.WriteMessage(sMessage, location, message_args);
		}


		public void WriteDebugMessage(string sMsgId, string sMessage, Location location, params object [] message_args)
		{
			DebugCategory.WriteMessage(sMsgId, sMessage, location, message_args);
		}

		#endregion

		/// <summary>
		/// Searches categories in index order and returns the first target whose id matches, or
		/// null. Targets added by the bool Configure overloads are shared, so any category returns
		/// the same instance.
		/// </summary>
		public ILogTarget FindTarget(string sTargetId)
		{
			foreach(ILogCategory category in m_cats)
			{
				ILogTarget target = category.FindTarget(sTargetId);
				if(target != null)
				{
					return target;
				}
			}
			return null;
		}

		public abstract class defs
		{
			public const string debug_logging_enabled = "debug_logging_enabled";
			public const string info_logging_enabled = "info_logging_enabled";
			public const string warning_logging_enabled = "warning_logging_enabled";
			public const string error_logging_enabled = "error_logging_enabled";
		}
	}
}
