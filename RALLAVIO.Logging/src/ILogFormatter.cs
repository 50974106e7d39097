using RALLAVIO.Configuration;

namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for ILogFormatter.
	/// </summary>
	public interface ILogFormatter 
		: IConfigurationObject
	{
		/// <summary>
		/// Contains the name of the Log Formatter
		/// </summary>
		string Id
		{ get; }

		/// <summary>
		/// Heading/Beginning of the log
		/// </summary>
		string Header
		{ get; set;}
		
		/// <summary>
		/// Text placed between formatted entries; empty for XML output.
		/// </summary>
		string Delimiter
		{ get; set;}

		/// <summary>
		/// Formats a string for log
		/// </summary>
		string Format(LogEntry log_entry);
	}
}
