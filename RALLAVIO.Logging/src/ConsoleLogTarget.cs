/*
 * Writes log entries to the console as text from the configured formatter, with one Console.Write
 * per entry under the mutex created from the log name. Initialize reads the id from the parent
 * element and resolves the formatter through an XPath reference. Write needs a formatter from
 * Initialize or the Formatter setter first.
 */
using System;
using System.Xml;
using RALLAVIO.Configuration;

namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for ConsoleLogTarget.
	/// </summary>
	public class ConsoleLogTarget : LogTargetBase, ILogTarget
	{
		protected string m_sLogName = null;

		protected ILogFormatter m_formatter;

		public ConsoleLogTarget()
		{
			m_sLogName = "Console";

			// The mutex is created from this name; Initialize later changes the name but does not
			// create a new mutex.
			CreateMutex(m_sLogName);
		}

		public ConsoleLogTarget(string sLogName)
		{
			m_sLogName = sLogName;

			CreateMutex(m_sLogName);
		}

		#region ILogTarget Members

		public void Release()
		{ }


		public void Initialize(XmlElement config_props_elem)
		{ 
			// Obtain the Id of the caller from the parent element

			XmlNode l_id = config_props_elem.SelectSingleNode("parent::*/@id");

			if (l_id != null)
			{
				// Without an id attribute the name becomes empty instead of keeping the
				// constructor's value.
				m_sLogName = l_id.InnerText;
			}
			else
			{
				m_sLogName = string.Empty;
			}

			XmlConfig config = new XmlConfig(config_props_elem);

			string sFormatterId = config.GetString("formatter_ref/@xpath");

			m_formatter = (ILogFormatter)config.GetConfigObject(sFormatterId);

		}

		public ILogFormatter Formatter
		{
			get { return m_formatter; }
			set { m_formatter = value; }
		}

		public void Write(LogEntry le)
		{
			string sLog = m_formatter.Format(le);

			WriteToLog(sLog);
		}

		protected void WriteToLog(string sLogMsg)
		{

			WaitForMutex();
			// No newline is added, so any separator between entries must come from the formatter's
			// output.
			System.Console.Write(sLogMsg);
			m_Access.ReleaseMutex();
		}
		#endregion

		#region IConfigurationObject Members

		public string Id
		{
			get { return m_sLogName; }

			set { m_sLogName = value; }
		}

		public RALLAVIO.Configuration.IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		public System.Xml.XmlElement GetConfigurationSection(RALLAVIO.Configuration.IConfigurationObjectFactory config_factory)
		{
			return null;
		}
		#endregion
	}
}
