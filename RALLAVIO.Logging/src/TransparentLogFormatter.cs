/*
 * Formats an entry as plain text with no header and no time. Category and location lead, separated
 * by the delimiter, and the message id, message and context follow, each ending in CRLF. Null or
 * empty fields are left out entirely.
 */
using RALLAVIO;
using RALLAVIO.Logging;
using RALLAVIO.Configuration;
using System.Text;

namespace RALLAVIO.Logging
{
	////		<logFormatter files="LogFormatterBase.cs;TransparentLogFormatter.cs">
	////			<config>
	////				<header></header>
	////				<delimiter xml:space="preserve"> </delimiter>
	////			</config>
	////		</logFormatter>
	public class TransparentLogFormatter : LogFormatterBase
	{
		public TransparentLogFormatter()
		{
			Header = string.Empty;
			Delimiter = " ";
		}

		public TransparentLogFormatter(string sName):base(sName)
		{
			Header = string.Empty;
			Delimiter = " ";
		}


		/// <summary>
		/// Category Info, location A.B and message done give "Info A.B done" plus CRLF. An entry
		/// with every field empty gives an empty string.
		/// </summary>
		public override string Format(LogEntry le)
		{
			StringBuilder sb = new StringBuilder();
			if(le.Category != null && le.Category != string.Empty)
			{
				sb.Append(le.Category);
				sb.Append(Delimiter);
			}
			if(le.Location != null && le.Location != string.Empty)
			{
				sb.Append(le.Location);
				sb.Append(Delimiter);
			}
			if(le.MessageId != null && le.MessageId != string.Empty)
			{
				sb.Append(le.MessageId);
				sb.Append("\r\n");
			}
			if(le.Message != null && le.Message != string.Empty)
			{
				sb.Append(le.Message);
				sb.Append("\r\n");
			}
			if(le.Context != null && le.Context != string.Empty)
			{
				sb.Append(le.Context);
				sb.Append("\r\n");
			}
			return sb.ToString();
		}
	}
}
