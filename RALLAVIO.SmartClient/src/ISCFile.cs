using RALLAVIO.Configuration;

namespace RALLAVIO.SmartClient
{
	/// <summary>
	/// Abstract interface representing a file-like entity that can be updated.
	/// </summary>
	public interface ISCFile
	{
		#region ISCFile Properties
		/// <summary>
		/// Combined as Directory + FileName, so Directory must end with a backslash.
		/// </summary>
		string FileName
		{
			get;
			set;
		}
		string Directory
		{
			get;
			set;
		}
		#endregion
		
		#region ISCFile methods
		/// <summary>
		/// Compared by ordinal text against the source's GetVersion value; lower means outdated.
		/// </summary>
		string CurrentVersion
		{
			get;
		}
		#endregion

		#region ISCUpdateableObject properties
		SCFileStatus Status
		{
			get;
		}

		IUpdateAction[] PreActions
		{
			get;
			set;
		}

		IUpdateAction[] PostActions
		{
			get;
			set;
		}
		#endregion
		/// <summary>
		/// Used to match entries in the processed updates file back to files.
		/// </summary>
		string Id { get; set;}
	}
}
