/*
 * This is the contract for a named log category. It exposes the name and enabled state. It writes
 * plain or formatted messages and exceptions, with an optional message id and location. It also
 * manages the targets that receive them. In DefaultLogCategory, exception overloads without a
 * stack-trace flag append the stack trace.
 */
using System;
using RALLAVIO.Configuration;
using RALLAVIO.Common;

namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for ILogCategory.
	/// </summary>
	public interface ILogCategory
	{
		string CategoryName
		{ get; }

		bool IsEnabled
		{ get; }

		#region Write Overloads
		void WriteMessage(string sMessage, params Object[] message_args);

		void WriteMessage(string sMsgId, string sMessage, params Object[] message_args);

		void WriteMessage(string sMessage, Location location, params Object[] message_args);

		void WriteMessage(string sMsgId, string sMessage, Location location, params Object[] message_args);

		void WriteMessage(Exception ex, bool bAppendStackTrace);

		void WriteMessage(Exception ex);

		void WriteMessage(string sMsgId, Exception ex, bool bAppendStackTrace);

		void WriteMessage(string sMsgId, Exception ex);

		void WriteMessage(Exception ex, Location location, bool bAppendStackTrace);

		void WriteMessage(Exception ex, Location location);

		void WriteMessage(string sMsgId, Exception ex, Location location, bool bAppendStackTrace);

		void WriteMessage(string sMsgId, Exception ex, Location location);
		#endregion

		ILogTarget FindTarget(string sId);

		void ReleaseTargets();

		void ClearTargets();

		/// <summary>
		/// Returns the position given to the new target in the category's list.
		/// </summary>
		int AddTarget(ILogTarget trg, ILocationFilter filter);
	}
}
