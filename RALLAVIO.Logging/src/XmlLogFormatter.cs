/*
 * Formats a LogEntry as a log_entry XML element holding time, category, location, machine,
 * process, thread, message id, message and context, followed by CRLF. Text fields go through
 * SecurityElement.Escape, while message and context go unescaped into CDATA sections. Process name
 * and id are filled only when Log.UseProcessInfo is set; otherwise those elements stay empty. The
 * time format defaults to G, and Initialize can replace it with the time_format setting.
 */
using System.Xml;
using System.Text;
using RALLAVIO.Configuration;
using RALLAVIO.Common;

namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for XmlLogFormatter.
	/// </summary>
	public class XmlLogFormatter : LogFormatterBase
	{
		/// <summary>
		/// Adds the time_format setting key to the base tag names.
		/// </summary>
		public new abstract class tag
			: LogFormatterBase.tag
		{
			public const string time_format = "time_format";
			protected tag()
			{
				// empty implementation
			}}

		/// <summary>
		/// Standard DateTime format string; G is the general date with long time.
		/// </summary>
		protected string m_sTimeFormat = "G";

		public XmlLogFormatter()
		{
			Header = string.Empty;
			Delimiter = string.Empty;
		}

		public XmlLogFormatter(string sName) : base(sName)
		{
			Header = string.Empty;
			Delimiter = string.Empty;
		}

		public override string Format(LogEntry le)
		{
			StringBuilder sBuilder = new StringBuilder();

			sBuilder.Append("<log_entry>");
			sBuilder.Append("<time>");
			// ToString with a format string uses the current culture.
			sBuilder.Append(le.Time.ToString(m_sTimeFormat));
			sBuilder.Append("</time><category>");
			// Category, location, machine, process, thread name and message id are escaped, so
			// markup characters in them stay text.
			sBuilder.Append(Escape(le.Category)) ;
			sBuilder.Append("</category><location>");
			sBuilder.Append(Escape(le.Location)) ;
			sBuilder.Append("</location><machine_name>");
			sBuilder.Append(Escape(le.MachineName));
			sBuilder.Append("</machine_name>");

			if (Log.UseProcessInfo)	
			{
				sBuilder.Append("<process_name>");
				sBuilder.Append(Escape(le.ProcessName));
				sBuilder.Append("</process_name><process_id>");
				sBuilder.Append(le.ProcessId.ToString());
				sBuilder.Append("</process_id>");
			}
			else
			{
				sBuilder.Append("<process_name>");
				sBuilder.Append("</process_name><process_id>");
				sBuilder.Append("</process_id>");
			}

			sBuilder.Append("<thread_id>");
			sBuilder.Append(le.ThreadId);
			sBuilder.Append("</thread_id><thread_name>");
			sBuilder.Append(Escape(le.ThreadName));
			sBuilder.Append("</thread_name>");

			sBuilder.Append("<message_id>");
			sBuilder.Append(Escape(le.MessageId));
			sBuilder.Append("</message_id>");
			// Inside CDATA, markup characters in the message need no escaping.
			sBuilder.Append("<message><![CDATA[");
			sBuilder.Append(le.Message);
			sBuilder.Append("]]></message>");

			sBuilder.Append("<context><![CDATA[");
			sBuilder.Append(le.Context);
			sBuilder.Append("]]></context></log_entry>");

			// CRLF separates entries; no root element encloses them.
			sBuilder.Append("\r\n");

			return sBuilder.ToString();
		}

		protected static string Escape(string sText)
		{
			// SecurityElement.Escape replaces <, >, &, quotes and apostrophes with entity
			// references and returns null for null, which Append then skips.
			return System.Security.SecurityElement.Escape(sText);
		}

		#region IConfigurationObject Members

		public override void Initialize(XmlElement configuration_section)
		{
			// Base settings are applied first; time_format then falls back to the current format
			// when absent.
			base.Initialize (configuration_section);

			XmlConfig config = new XmlConfig(configuration_section);

			m_sTimeFormat = config.GetString(tag.time_format, m_sTimeFormat);
		}

		#endregion
	}
}
