using System;

namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for LogConfigurationException.
	/// </summary>
	public class LogConfigurationException : Exception
	{
		/// <summary>
		/// Carries only a message; no inner exception can be attached.
		/// </summary>
		public LogConfigurationException(string sMessage) : base(sMessage)
		{
		}
	}
}
