/*
 * Per-file progress flags for one update run: the controller sets UpdateExists when checking,
 * Downloaded after copying to the temp folder, Updated after replacement, and Message to the last
 * caught exception text.
 */
namespace RALLAVIO.SmartClient
{
	/// <summary>
	/// Summary description for SCFileStatus.
	/// </summary>
	public class SCFileStatus
	{
		#region Members
		protected bool	m_bUpdateExists;
		protected bool	m_bDownloaded;
		protected bool	m_bUpdated;
		protected string	m_sMessage;
		#endregion

		#region Properties
		public bool UpdateExists
		{
			get { return m_bUpdateExists; }
			set { m_bUpdateExists = value; }
		}

		public bool Downloaded
		{
			get { return m_bDownloaded; }
			set { m_bDownloaded = value; }
		}

		public bool Updated
		{
			get { return m_bUpdated; }
			set { m_bUpdated = value; }
		}

		public string Message
		{
			get { return m_sMessage; }
			set { m_sMessage = value; }
		}
		#endregion
	}
}
