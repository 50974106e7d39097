/*
 * Turns a LogEntry into a multi-line text block for file or console targets. The block holds a
 * header, the timestamp, the machine, optional process info, the thread tag, category and
 * location, an optional message id, the message and optional context. Sections are joined by
 * Delimiter, which both constructors set to CRLF. Header comes from the base class. The timestamp
 * pattern defaults to "G" and Initialize may replace it, after the base class has read the same
 * configuration element.
 */
using System.Text;
using System.Xml;

using RALLAVIO.Common;
using RALLAVIO.Configuration;

namespace RALLAVIO.Logging {
	/// <summary>
	/// log formatter class
	/// </summary>
	public class DefaultLogFormatter : LogFormatterBase
	{
		//
		// constructors
		//

		/// <summary>
		/// the class' constructor
		/// </summary>
		public DefaultLogFormatter()
		{
			// CRLF splits the entry into lines; Header is left as the base class sets it.
			Delimiter = "\r\n";
		}

		/// <summary>
		/// the class' constructor
		/// </summary>
		public DefaultLogFormatter(string sName) : base(sName)
		{
			Delimiter = "\r\n";
		}


		//
		// methods
		//


		/// <summary>
		/// use just this method to format log entries
		/// </summary>
		public override string Format(LogEntry le)
		{
			StringBuilder sb = new StringBuilder();
			// Every entry starts and ends with Delimiter, so consecutive entries appended to one
			// file are separated by an empty line.
			sb.Append(Delimiter);
			sb.Append(Header);
			sb.Append(Delimiter);
			sb.Append(le.Time.ToString(m_sTimeFormat));
			sb.Append("    Machine: ");
			sb.Append(le.MachineName);
            // This checks the global Log flag when the entry is formatted, not whether the entry
            // captured process data. With the flag off the thread tag follows the machine name on
            // the same line, as in "Machine: HOST, Thread ID: 7". With it on, the thread tag
            // follows the process line, as in "Process: app (412), Thread ID: 7".
            if (Log.UseProcessInfo)
            {
                sb.Append(Delimiter);
                sb.Append("    Process: ");
                sb.Append(le.ProcessName);
                sb.Append(" (");
                sb.Append(le.ProcessId.ToString());
                sb.Append(")");
            }
            sb.Append(", ");
			sb.Append(le.ThreadTag);
			sb.Append(Delimiter);
			sb.Append("    Category: ");
			sb.Append(le.Category);
			sb.Append("    Location: ");
			sb.Append(le.Location);
			// A null or empty id leaves out the whole Message ID line, not just its value.
			if (le.MessageId != null && le.MessageId != string.Empty)
			{
				sb.Append(Delimiter);
				sb.Append("    Message ID: ");
				sb.Append(le.MessageId);
			}
			sb.Append(Delimiter);
			sb.Append(le.Message);
			if (le.Context != null && le.Context != string.Empty)
			{
				sb.Append(Delimiter);
				// The label line always ends in a literal CRLF, whatever Delimiter holds.
				sb.Append("    Context:\r\n");
				sb.Append(le.Context);
			}
			sb.Append(Delimiter);
			return sb.ToString();
		}

		//
		// override for subclasses
		// initializes a log target object with configuration properties
		//
		public override void Initialize(XmlElement configuration_section)
		{
			// The base class reads its own settings from the element first; only the time pattern
			// is handled here.
			base.Initialize (configuration_section);
			XmlConfig xml_config = new XmlConfig(configuration_section);
			// The current pattern is passed as the fallback, so a section without time_format
			// keeps "G" or a value set earlier.
			m_sTimeFormat = xml_config.GetString(tag.time_format, m_sTimeFormat);
		}

		//
		// data members
		//
		protected string m_sTimeFormat = "G";

        /// <summary>
        /// Extends the base class's configuration key names with the time_format key.
        /// </summary>
        public abstract class tag : LogFormatterBase.tag
        {
            public const string time_format = "time_format";
        }

    }
}
