/*
 * A named category turns messages and exceptions into LogEntry objects and passes them to its
 * registered targets. Every WriteMessage overload ends in WriteToTargets. That method drops
 * everything when the category is disabled and fills in a location when none is given. It then
 * applies the category-wide filter, formats the message with its arguments, and writes to each
 * target whose own filter passes or which has none. Initialize rebuilds the target list from
 * configuration, preferring targets already held by Log.TargetManager. A target that throws is
 * skipped so the others still receive the entry.
 */
using System;
using System.Xml;
using RALLAVIO.Common;
using RALLAVIO.Configuration;

namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for DefaultLogCategory.
	/// </summary>
	public class DefaultLogCategory : ILogCategory, IConfigurationObject
	{
		protected string m_sCategoryName;

		protected bool m_bEnabled;

		/// <summary>
		/// Target and optional per-target location filter pairs, in the order they were added.
		/// </summary>
		protected LogTargetCollection m_targets = new LogTargetCollection();

		protected LogEntry m_def_log_entry = new LogEntry(null, "t", null, "l", "category", true);

		/// <summary>
		/// Category-wide filter checked before any target; while null, every location passes.
		/// </summary>
		protected ILocationFilter m_LocationFilter;

		public DefaultLogCategory()
		{
			m_sCategoryName = null;
			m_bEnabled = true;
		}

		public DefaultLogCategory(string sCategoryName, string sEnableSettingName)
		{
			m_sCategoryName = sCategoryName;
			// The enabled flag comes from an application setting named by the caller and is true
			// when the setting is absent.
			m_bEnabled = AppConfig.GetBoolean(sEnableSettingName, true);
		}

		#region Properties
		public string CategoryName
		{ 
			get { return m_sCategoryName; }
		}

		public bool IsEnabled
		{ 
			get { return m_bEnabled; }
		}

		#endregion

		#region Public Implementation

		public void WriteMessage(string sMessage, params Object[] message_args)
		{
			// Message overloads pass a null context; the arguments are applied only after
			// filtering, inside WriteToTargets.
			Write(null, null, sMessage, null, message_args);
		}


		public void WriteMessage(string sMsgId, string sMessage, params Object[] message_args)
		{
			Write(null, sMsgId, sMessage, null, message_args);
		}

		public void WriteMessage(string sMessage, Location location, params Object[] message_args)
		{
			Write(location, null, sMessage, null, message_args);
		}

		public void WriteMessage(string sMsgId, string sMessage, Location location, params Object[] message_args)
		{
			Write(location, sMsgId, sMessage, null, message_args);
		}

		public void WriteMessage(Exception ex, bool bAppendStackTrace)
		{
			Write(null, null, ex, bAppendStackTrace);
		}

		/// <summary>
		/// Exception overloads without the flag append the stack trace.
		/// </summary>
		public void WriteMessage(Exception ex)
		{
			Write(null, null, ex, true);
		}

		public void WriteMessage(string sMsgId, Exception ex, bool bAppendStackTrace)
		{
			Write(null, sMsgId, ex, bAppendStackTrace);
		}

		public void WriteMessage(string sMsgId, Exception ex)
		{
			Write(null, sMsgId, ex, true);
		}

		public void WriteMessage(Exception ex, Location location, bool bAppendStackTrace)
		{
			Write(location, null, ex, bAppendStackTrace);
		}

		public void WriteMessage(Exception ex, Location location)
		{
			Write(location, null, ex, true);
		}

		public void WriteMessage(string sMsgId, Exception ex, Location location, bool bAppendStackTrace)
		{
			Write(location, sMsgId, ex, bAppendStackTrace);
		}

		public void WriteMessage(string sMsgId, Exception ex, Location location)
		{
			Write(location, sMsgId, ex, true);
		}

		/// <summary>
		/// Calls Release on each target in turn; an exception from one is swallowed so the rest are
		/// still released.
		/// </summary>
		public void ReleaseTargets()
		{
			foreach (LogTargetReference target in m_targets)
			{
				try
				{
					target.Target.Release();
				}
				catch { }
			}
		}

		/// <summary>
		/// Release runs before the list is cleared, so each target gets it before being dropped.
		/// </summary>
		public void ClearTargets()
		{
			ReleaseTargets();
			m_targets.Clear();
		}

		public int AddTarget(ILogTarget trg, ILocationFilter filter)
		{
			LogTargetReference lt = new LogTargetReference(trg, filter);
			return m_targets.Add(lt);
		}

		/// <summary>
		/// Linear search by Id, returning the first match or null.
		/// </summary>
		public ILogTarget FindTarget(string sTargetId)
		{
			for (int l_index = 0; l_index < m_targets.Count; l_index++)
			{
				if (m_targets[l_index].Target.Id == sTargetId)
				{
					return m_targets[l_index].Target;
				}
			}

			return null;
		}
		#endregion

		#region Internal write implementation

		protected void Write(Location location, string sMsgId, string sMessage, string sContext, params Object[] message_args)
		{
			WriteToTargets(location, sMsgId, sMessage, sContext, message_args);
		}

		/// <summary>
		/// The message is the full type name, a colon and the message, e.g. "System.IO.IOException:
		/// disk full"; an inner exception adds its type and message after an INNER EXCEPTION line.
		/// </summary>
		protected void Write(Location location, string sMsgId, Exception ex, bool bAppendStackTrace)
		{
			if (m_bEnabled)
			{
				string sMessage = string.Format("{0}: {1}", ex.GetType().FullName, ex.Message); 
				string sContext = null;

				if (bAppendStackTrace)
				{
					sContext = ex.StackTrace;
				}

				if (ex.InnerException != null)
				{
					sMessage += string.Format("\r\nINNER EXCEPTION\r\n{0}: \r\n{1}", ex.InnerException.GetType().FullName, ex.InnerException.Message);
					
					if (bAppendStackTrace)
					{
						// A null outer stack trace concatenates as empty, so the context then
						// starts with the inner-exception header.
						sContext += "\r\nINNER EXCEPTION STACK TRACE: \r\n" + ex.InnerException.StackTrace;
					}
				}

				// No arguments are passed, so braces inside exception messages are not read as
				// format items.
				WriteToTargets(location, sMsgId, sMessage, sContext);
			}
		}

		protected void WriteToTargets(Location location, string sMsgId, string sMessage, string sContext, params Object[] message_args)
		{
			if (m_bEnabled)
			{
				if (location == null)
				{
					// A missing location is filled from Location.GetLevel(4), so the filters
					// always receive a location.
					location = new Location(Location.GetLevel(4));
				}
	
				bool bPassedCategory = true;

				if (m_LocationFilter != null)
				{
					bPassedCategory = m_LocationFilter.Passed(location);
				}

				if (bPassedCategory)
				{
					// Formatting happens only when arguments are given, so a message with braces
					// and no arguments passes through unchanged; "{0} items" with 3 gives "3
					// items".
					if (message_args != null && message_args.Length > 0)
					{
						sMessage = string.Format(sMessage, message_args);
					}

					// If LocationFilter is not null, then
					// we need to check if the location string passes filter
					// for each target
					for (int index = 0; index < m_targets.Count; index++)
					{
						// Each target has its own try, so one failing target does not stop the
						// others.
						try
						{
							if (m_targets[index].LocationFilter != null)
							{
								if (m_targets[index].LocationFilter.Passed(location))
								{
									// A separate LogEntry is built for each target that passes.
									m_targets[index].Target.Write(new LogEntry(sMsgId, sMessage, sContext, location, m_sCategoryName, true));
								}
							}
							// if the target has no LocationFilter, then we just log the
							// message (since it passed category filtering step, but wasn't 
							// checked against target location filter.
							else
							{
								LogEntry le = new LogEntry(sMsgId, sMessage, sContext, location, m_sCategoryName, true);
								m_targets[index].Target.Write(le);
							}

							
						}
						catch (Exception)
						{
							// ignore this, but cannot write.
						}
					}
				}
			}
		}

		#endregion


		#region IConfigurationObject Members

		public string Id
		{
			get { return m_sCategoryName; }
			set { m_sCategoryName = value; }
		}

		public void Initialize(XmlElement configuration_section)
		{
			XmlConfig config = new XmlConfig(configuration_section);

			m_sCategoryName = config.GetString("parent::*/@id");
			m_bEnabled = config.GetBoolean("enabled", true);

			m_targets.Clear();
			// Each target_ref holds an XPath to a target definition, and the target's id is read
			// through it. The enabled flag and location_filter are read by the reference's 1-based
			// position, so index 0 reads target_refs/target_ref[1]/@enabled.
			string[] target_ref_xpaths = config.GetStrings("target_refs/target_ref/@xpath");
			for (int index = 0; index < target_ref_xpaths.Length; index++)
			{
				string sTargetRefXPath = target_ref_xpaths[index];

				string sTargetId = config.GetString(sTargetRefXPath + "/@id");

				bool bRefEnabled = config.GetBoolean(string.Format("target_refs/target_ref[{0}]/@enabled", index + 1), true);

				if (bRefEnabled)
				{
					// Look ILogTarget in LogTargetManager
					ILogTarget target = Log.TargetManager.FindTarget(sTargetId);

					// If no such target exists in LogTargetManage, then we try instantiate it from config data
					if (target == null)
					{
						// Falls back to building the target from its definition when the manager
						// does not have it; a null result is not added.
						target = config.GetConfigObject(sTargetRefXPath) as ILogTarget;
					}

					// Finally we add found
					string sQuery = string.Format("target_refs/target_ref[{0}]/location_filter", index + 1);
					// The filter is looked up by the reference's position, so each reference keeps
					// its own filter.
					ILocationFilter l_filter = (ILocationFilter)config.GetConfigObject(sQuery, null);

					if (target != null)
						AddTarget(target, l_filter);
				}
			}
			// The category-wide filter is read last and falls back to null when absent.
			m_LocationFilter = (ILocationFilter)config.GetConfigObject("location_filter", null);
		}

		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
		{
			return null;
		}

		#endregion
	}
}
