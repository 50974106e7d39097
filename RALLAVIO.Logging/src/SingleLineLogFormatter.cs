/*
 * Formats each entry as one line: the header and the entry's time, then labelled fields each
 * followed by the delimiter, ending with the delimiter and CRLF. The process fields depend on
 * Log.UseProcessInfo, not on the entry. Message ID and Context appear only when non-empty.
 * Initialize adds the time format to the base settings.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Text;
using RALLAVIO;
using RALLAVIO.Configuration;

namespace RALLAVIO.Logging
{
	////		<logFormatter files="LogFormatterBase.cs;SingleLineLogFormatter.cs">
	////			<config>
	////				<header>-> </header>
	////				<delimiter> | </delimiter>
	////				<time_format>G</time_format>
	////			</config>
	////		</logFormatter>
	public class SingleLineLogFormatter : LogFormatterBase
	{
		protected string  m_sTimeFormat = "G";

		public SingleLineLogFormatter()
		{
			Header = "### ";
			Delimiter = " | ";
		}
		
		public SingleLineLogFormatter(string sName):base(sName)
		{
			Header = "### ";
			Delimiter = " | ";
		}
		
		public override string Format(LogEntry le)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(Header);
			// The time is the entry's own. "G" gives the general date and long time in the current
			// culture.
			sb.Append(le.Time.ToString(m_sTimeFormat));
			sb.Append(Delimiter);
			sb.Append("Category: ");
			sb.Append(le.Category);
			sb.Append(Delimiter);
			sb.Append("Location: ");
			sb.Append(le.Location);
			sb.Append(Delimiter);
			sb.Append("Machine Name: ");
			sb.Append(le.MachineName);
			sb.Append(Delimiter);
			if(Log.UseProcessInfo)
			{
				sb.Append("Process Name: ");
				sb.Append(le.ProcessName);
				sb.Append(Delimiter);
				sb.Append("Process ID: ");
				sb.Append(le.ProcessId.ToString());
				sb.Append(Delimiter);
			}
			sb.Append("Thread ID: ");
			sb.Append(le.ThreadId);
			sb.Append(Delimiter);
			sb.Append("Thread Name: ");
			sb.Append(le.ThreadName);
			sb.Append(Delimiter);
			if(le.MessageId != null && le.MessageId != string.Empty)
			{
				sb.Append("Message ID: ");
				sb.Append(le.MessageId);
				sb.Append(Delimiter);
			}
			sb.Append("Message: ");
			sb.Append(le.Message);
			if(le.Context != null && le.Context != string.Empty)
			{
				sb.Append(Delimiter);
				sb.Append("Context: ");
				sb.Append(le.Context);
			}
			// With the default delimiter the line ends "Message: done | Context: x | " followed by
			// CRLF; without a context it ends "Message: done | ".
			sb.Append(Delimiter);
			sb.Append("\r\n");
			return sb.ToString();
		}

		public override void Initialize(XmlElement configuration_section)
		{
			// The base settings are read first, then time_format, with the current format as the
			// default.
			base.Initialize (configuration_section);
			XmlConfig config = new XmlConfig(configuration_section);
			m_sTimeFormat = config.GetString(tag.time_format, m_sTimeFormat);
		}

		/// <summary>
		/// Hides the base tag class but inherits its constants, so tag.header and tag.delimiter
		/// still resolve here.
		/// </summary>
		public new abstract class tag: LogFormatterBase.tag
		{
			public const string time_format = "time_format";
		}
	}
}
