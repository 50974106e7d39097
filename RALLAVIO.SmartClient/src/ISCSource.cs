using RALLAVIO.Configuration;
using RALLAVIO.Common;

namespace RALLAVIO.SmartClient
{
	/// <summary>
	/// Abstract interface to a smart client source location.
	/// </summary>
	public interface ISCSource : IConfigurationObject
	{
		string Url
		{
			get;
			set;
		}
		bool IsAvailable
		{
			get;
		}
		bool HasFile(ISCFile file);
		/// <summary>
		/// Returns text compared with CurrentVersion; both sides must use the same format.
		/// </summary>
		string GetVersion(ISCFile file);
		void DownloadFile(ISCFile file, string sTempFolder);
		ILogProxy LogProxy
		{
			get;
			set;
		}
	}
}
