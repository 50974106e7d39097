using RALLAVIO.Common;
using RALLAVIO.Configuration;

namespace RALLAVIO.Logging {
	/// <summary>
	/// log formatter class
	/// </summary>
	public class NullLogFormatter : LogFormatterBase
	{
		//
		// constructors
		//

		/// <summary>
		/// the class' constructor
		/// </summary>
		public NullLogFormatter()
		{
			Header = string.Empty;
			Delimiter = " ";
		}

		/// <summary>
		/// the class' constructor
		/// </summary>
		public NullLogFormatter(string sName) : base(sName)
		{
			Header = string.Empty;
			Delimiter = " ";
		}


		//
		// methods
		//


		/// <summary>
		/// use just this method to format log entries
		/// </summary>
		public override string Format(LogEntry le)
		{
			// Prints the message text alone. Header, delimiter and all other entry fields are
			// ignored.
			return le.Message + "\n";
		}


	}
}
