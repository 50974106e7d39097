/*
 * Implements ILogProxy with methods that all do nothing and check no arguments, so it can be given
 * to anything needing an ILogProxy, such as an ILogEnabledObject's LogProxy, when no log output is
 * wanted; nulls and format arguments that would not match are accepted silently.
 */
using System;
using RALLAVIO.Common;

namespace RALLAVIO.Common
{

	public class ZeroLogProxy : ILogProxy
	{

        public void WriteDebugMessage(string sMessage, Location location, params object[] message_args)
        {
        }
		
        public void WriteDebugMessage(string sMsgId, string sMessage, Location location, params object[] message_args)
        {
        }

        public void WriteInfoMessage(string sMessage, Location location, params object[] message_args)
        {
        }

        public void WriteInfoMessage(string sMsgId, string sMessage, Location location, params object[] message_args)
        {
        }

        public void WriteWarningMessage(string sMessage, Location location, params object[] message_args)
        {
        }

        public void WriteWarningMessage(string sMsgId, string sMessage, Location location, params object[] message_args)
        {
        }

        public void WriteErrorMessage(string sMessage, Location location, params object[] message_args)
        {
        }

        public void WriteErrorMessage(string sMsgId, string sMessage, Location location, params object[] message_args)
        {
        }

        /// <summary>
        /// The exception is ignored and the stack trace flag has no effect, so no exception details
        /// are kept anywhere.
        /// </summary>
        public void WriteErrorMessage(Exception ex, Location location, bool bAppendStackTrace)
        {
        }

        public void WriteErrorMessage(string sMsgId, Exception ex, Location location, bool bAppendStackTrace)
        {
        }
    }
}
