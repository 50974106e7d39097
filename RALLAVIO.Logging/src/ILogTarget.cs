using RALLAVIO.Configuration;

namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for ILogTarget.
	/// </summary>
	public interface ILogTarget
		: IConfigurationObject
	{
		/// <summary>
		/// Formatter assigned to a Target
		/// </summary>
		ILogFormatter Formatter
		{ get; set; }

		/// <summary>
		/// Called once per entry that passed filtering; the category swallows exceptions thrown
		/// here.
		/// </summary>
		void Write(LogEntry log_entry);
		
		/// <summary>
		/// Frees held resources such as open files; the target may be written to again afterwards.
		/// </summary>
		void Release();
	}
}
