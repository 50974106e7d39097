/*
 * Declares a logging sink with four levels, debug, info, warning and error, each taking a message
 * with an optional message id, a Location and extra arguments; error also accepts an Exception
 * with a flag for appending its stack trace. ZeroLogProxy implements every member as a no-op.
 */
using System;

namespace RALLAVIO.Common
{

	/// <summary>
	/// Loggable object interface
	/// </summary>
	public interface ILogProxy
	{
			void WriteDebugMessage(string sMessage, Location location, params object[] message_args);
			void WriteDebugMessage(string sMsgId, string sMessage, Location location, params object[] message_args);
			void WriteInfoMessage(string sMessage, Location location, params object[] message_args);
			void WriteInfoMessage(string sMsgId, string sMessage, Location location, params object[] message_args);
			void WriteWarningMessage(string sMessage, Location location, params object[] message_args);
			void WriteWarningMessage(string sMsgId, string sMessage, Location location, params object[] message_args);
			void WriteErrorMessage(string sMessage, Location location, params object[] message_args);
			void WriteErrorMessage(string sMsgId, string sMessage, Location location, params object[] message_args);
			void WriteErrorMessage(Exception ex, Location location, bool bAppendStackTrace);
			void WriteErrorMessage(string sMsgId, Exception ex, Location location, bool bAppendStackTrace);
	}
}
