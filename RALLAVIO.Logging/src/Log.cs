/*
 * Static entry point of the logging system. A shared category collection is seeded in the static
 * constructor with Debug, Info, Warning and Error at indexes 0 to 3. The category properties and
 * LogProxy reach categories only through those fixed indexes. Each Configure overload first
 * releases and clears the targets of every category. Some overloads then attach new text-file and
 * console targets, each shared by all categories; the XML overloads instead replace categories by
 * position. Process name and id are read lazily and cached in static fields, and -1 marks the
 * cache as empty.
 */
using System;
using System.Diagnostics;

using RALLAVIO.Common;

namespace RALLAVIO.Logging
{
	public class Log
	{
		//
		// proxy forwarding messages to the standard categories
		//
		public class LogProxy : ILogProxy
		{
			/// <summary>
			/// Each proxy method forwards by fixed index, so after Configure(XmlElement) the
			/// message goes to whatever category now sits in that slot.
			/// </summary>
			public void WriteInfoMessage(string sMessage, Location location, params object[] message_args)
			{
				Log.InfoCategory.WriteMessage(sMessage, location, message_args);
			}

			public void WriteInfoMessage(string sMsgId, string sMessage, Location location, params object[] message_args)
			{
				Log.InfoCategory.WriteMessage(sMsgId, sMessage, location, message_args);
			}

			public void WriteErrorMessage(Exception ex, Location location, bool bAppendStackTrace)
			{
				Log.ErrorCategory.WriteMessage(ex, location, bAppendStackTrace);
			}

			public void WriteErrorMessage(string sMsgId, Exception ex, Location location, bool bAppendStackTrace)
			{
				Log.ErrorCategory.WriteMessage(sMsgId, ex, location, bAppendStackTrace);
			}

			public void WriteErrorMessage(string sMessage, Location location, params object[] message_args)
			{
				Log.ErrorCategory.WriteMessage(sMessage, location, message_args);
			}

			public void WriteErrorMessage(string sMsgId, string sMessage, Location location, params object[] message_args)
			{
				Log.ErrorCategory.WriteMessage(sMsgId, sMessage, location, message_args);
			}

			public void WriteWarningMessage(string sMessage, Location location, params object[] message_args)
			{
				Log.WarningCategory.WriteMessage(sMessage, location, message_args);
			}

			public void WriteWarningMessage(string sMsgId, string sMessage, Location location, params object[] message_args)
			{
				Log.WarningCategory.WriteMessage(sMsgId, sMessage, location, message_args);
			}

			public void WriteDebugMessage(string sMessage, Location location, params object[] message_args)
			{
				Log.DebugCategory.WriteMessage(sMessage, location, message_args);
			}

			public void WriteDebugMessage(string sMsgId, string sMessage, Location location, params object[] message_args)
			{
				Log.DebugCategory.WriteMessage(sMsgId, sMessage, location, message_args);
			}
		}


		//
		// inner class to contain common constants
		//
		public abstract class defs
		{
			public const string debug_logging_enabled = "debug_logging_enabled";
			public const string info_logging_enabled = "info_logging_enabled";
			public const string warning_logging_enabled = "warning_logging_enabled";
			public const string error_logging_enabled = "error_logging_enabled";
		}

		//
		// class that allows searching for targets configured in any category
		//
		public class TrgMgr
		{
			public ILogTarget FindTarget(string sTargetId)
			{
				// Categories are searched in collection order and the first match wins. A target
				// added to every category is therefore found in Debug first.
				foreach (ILogCategory cat in m_cats)
				{
					ILogTarget trg = cat.FindTarget(sTargetId);
					if (trg != null)
					{
						return trg;
					}
				}
				return null;
			}
		}

		//
		// static members
		//
		public static ILogProxy proxy = new LogProxy();
		/// <summary>
		/// Shared instance for finding a configured target by id across all categories.
		/// </summary>
		public static TrgMgr TargetManager = new TrgMgr();

		//
		// static data members
		//
		protected static LogCategoryCollection m_cats = new LogCategoryCollection();
		/// <summary>
		/// m_nProcessId doubles as the cache flag: -1 means neither process field has been read
		/// yet.
		/// </summary>
		protected static string m_sProcessName = string.Empty;
		protected static int m_nProcessId = -1;
		protected static bool m_bUseProcessInfo = true;

		//
		// static constructor
		//
		static Log()
		{
			// Inserting at 0 to 3 into the empty collection fixes the order that DebugCategory
			// through ErrorCategory depend on.
			m_cats.Insert(0, new DefaultLogCategory("Debug", defs.debug_logging_enabled));
			m_cats.Insert(1, new DefaultLogCategory("Info", defs.info_logging_enabled));
			m_cats.Insert(2, new DefaultLogCategory("Warning", defs.warning_logging_enabled));
			m_cats.Insert(3, new DefaultLogCategory("Error", defs.error_logging_enabled));
			// Without further setup, every category writes to a text file only, with no console
			// output.
			Configure(true, false);
		}

		//
		//  properties
		//

		//
		// sets/returns the flag controlling whether process info is used
		//
		public static bool UseProcessInfo
		{
			get
			{
				return m_bUseProcessInfo;
			}
			set
			{
				m_bUseProcessInfo = value;
				// Process data is read only once. Turning the flag off does not clear the cache,
				// so turning it on again reuses the earlier values.
				if (m_bUseProcessInfo && m_nProcessId == -1)
				{
					m_sProcessName = Process.GetCurrentProcess().ProcessName;
					m_nProcessId = Process.GetCurrentProcess().Id;
				}
			}
		}

		//
		// the name of the current process
		//
		public static string ProcessName
		{
			get
			{
				// When the flag is off this returns an empty string without reading or changing
				// the cache.
				if (m_bUseProcessInfo)
				{
					if (m_nProcessId == -1)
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

		//
		// the ID of the current process
		//
		public static int ProcessId
		{
			get
			{
				// When the flag is off this returns -1 without reading or changing the cache.
				if (m_bUseProcessInfo)
				{
					if (m_nProcessId == -1)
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


		//
		// methods
		//


        //
        // clears all configured targets
        //
        protected static void ClearTargets()
        {
            foreach (ILogCategory log_category in m_cats)
            {
				// Release is called while the categories still hold their targets, before the
				// lists are emptied.
				log_category.ReleaseTargets();
                log_category.ClearTargets();
            }

        }

		//
		// sets the logging configuration
		//
		public static void Configure(bool bUseTextFileTarget, bool bUseConsoleTarget)
		{
			ClearTargets();

			// One formatter instance is shared by both targets.
			ILogFormatter formatter = new DefaultLogFormatter("Default");

			if (bUseTextFileTarget)
			{
				// A single target object is added to all four categories, so every level writes
				// through the same instance.
				ILogTarget target = new TextFileLogTarget();
				target.Formatter = formatter;

				foreach (ILogCategory category in m_cats)
				{
					category.AddTarget(target, null);
				}
			}

			if (bUseConsoleTarget)
			{
				ILogTarget target = new ConsoleLogTarget();
				target.Formatter = formatter;

				foreach (ILogCategory category in m_cats)
				{
					category.AddTarget(target, null);
				}
			}

		}

		//
		// sets the logging configuration
		//
		public static void Configure(bool bUseTextFileTarget, bool bUseConsoleTarget, ILogFormatter formatter)
		{
			// The caller's formatter goes unchanged to both targets; this overload does no null
			// check.
			ClearTargets();

			if (bUseTextFileTarget)
			{
				ILogTarget target = new TextFileLogTarget();
				target.Formatter = formatter;

				foreach (ILogCategory category in m_cats)
				{
					category.AddTarget(target, null);
				}
			}

			if (bUseConsoleTarget)
			{
				ILogTarget target = new ConsoleLogTarget();
				target.Formatter = formatter;

				foreach (ILogCategory category in m_cats)
				{
					category.AddTarget(target, null);
				}
			}
		}

		//
		// sets the logging configuration
		//
		public static void Configure(bool bUseTextFileTarget, bool bUseConsoleTarget, ILogFormatter text_file_formatter, ILogFormatter console_formatter)
		{
			ClearTargets();

			if (bUseTextFileTarget)
			{
				ILogTarget target = new TextFileLogTarget();
				target.Formatter = text_file_formatter;

				foreach (ILogCategory category in m_cats)
				{
					category.AddTarget(target, null);
				}
			}

			if (bUseConsoleTarget)
			{
				ILogTarget target = new ConsoleLogTarget();
				target.Formatter = console_formatter;

				foreach (ILogCategory category in m_cats)
				{
					category.AddTarget(target, null);
				}
			}
		}

		//
		// sets the logging configuration
		//
		public static void Configure(System.Xml.XmlElement logging)
		{
			ClearTargets();
			RALLAVIO.Configuration.XmlConfig xml_config = new RALLAVIO.Configuration.XmlConfig(logging);
			// The XPath begins with "//", so categories are searched across the whole document of
			// the element, not only below it.
			string[] categories_arr = xml_config.GetStrings("//logging/categories/category/@id");
			
			for (int i = 0; i < categories_arr.Length; i ++)
			{
				RALLAVIO.Configuration.IConfigurationObject config_obj = xml_config.GetConfigObject(string.Format("//logging/categories/category[@id='{0}']", categories_arr[i]));
				// Configured categories overwrite slots by document order. With two entries, the
				// first replaces Debug and the second replaces Info. The other slots keep their
				// default categories, whose targets were cleared above. The cast throws
				// InvalidCastException if the object is not an ILogCategory.
				m_cats[i] = (ILogCategory)config_obj;
			}

		}

		//
		// sets the logging configuration
		//
		public static void Configure(string sConfigFile)
		{
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			// With no resolver, loading does not fetch external resources such as DTDs.
			doc.XmlResolver = null;
			doc.Load(sConfigFile);
			Configure(doc.DocumentElement);
		}

		//
		// sets the logging configuration
		//
		public static void Configure(string sConfigFile, string sXpathLoggingNode)
		{
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			doc.XmlResolver = null;
			doc.Load(sConfigFile);
			// The cast throws InvalidCastException if the XPath selects a node that is not an
			// element, such as an attribute.
			System.Xml.XmlElement elem = (System.Xml.XmlElement)doc.SelectSingleNode(sXpathLoggingNode);
			Configure(elem);
		}


		//
		// returns the `Debug' category object
		//
		public static ILogCategory DebugCategory
		{
			get
			{
				// The index relies on the order set up in the static constructor; DebugCategory
				// returns whatever sits at 0.
				return m_cats[0];
			}
		}

		//
		// returns the `Info' category object
		//
		public static ILogCategory InfoCategory
		{
			get
			{
				return m_cats[1];
			}
		}

		//
		// returns the `Warning' category object
		//
		public static ILogCategory WarningCategory
		{
			get
			{
				return m_cats[2];
			}
		}

		//
		// returns the `Error' category object
		//
		public static ILogCategory ErrorCategory
		{
			get
			{
				return m_cats[3];
			}
		}

		//
		// returns the category collection object
		//
		public static LogCategoryCollection Category
		{
			get
			{
				return m_cats;
			}
		}

		//
		// returns category object by its name
		//
		public static ILogCategory GetCategory(string sCategoryName)
		{
			// Returns the first category whose name matches exactly, with case counted, or null.
			// GetCategoryIndex ignores case instead.
			for (int i = m_cats.Count, j = 0; j < i; j ++)
			{
				if (m_cats[j].CategoryName == sCategoryName)
				{
					return m_cats[j];
				}
			}
			return null;
		}

		//
		// returns index of category denoted specified name
		//
		public static int GetCategoryIndex(string sCategoryName)
		{
			// A null name throws NullReferenceException here.
			sCategoryName = sCategoryName.ToLower();
			for (int i = m_cats.Count, j = 0; j < i; j ++)
			{
				// Matching ignores case, so "error" finds "Error" at index 3.
				if (string.Equals(m_cats[j].CategoryName, sCategoryName, StringComparison.OrdinalIgnoreCase))
				{
					return j;
				}
			}
			return -1;
		}

		//
		// adds a new category to the log configuration
		//
		public static int AddCategory(ILogCategory cat)
		{
			// Because the duplicate check ignores case, adding a category named "ERROR" returns 3
			// and adds nothing. Otherwise the result of the collection's Add is returned.
			int index = GetCategoryIndex(cat.CategoryName);
			if (index < 0)
			{
				return m_cats.Add(cat);
			}
			else
			{
				return index;
			}
		}

	}
}
