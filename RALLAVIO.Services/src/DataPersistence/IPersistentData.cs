/*
 * Contract for keyed object storage within a session, where each read, write and delete waits up
 * to nTimeoutSec for access to the key.
 */
namespace RALLAVIO.Services.DataPersistence
{
	using RALLAVIO.Common; 
	/// <summary>
	/// DataPersistence
	/// </summary>
	public interface IPersistentData
	{
		ILogProxy LogProxy { get ; set; }
		string Session { get; set; }

		int LockDurationSec{get; set;} // in seconds
		object GetData(string sKey, int nTimeoutSec);
		object GetData(string sKey, int nTimeoutSec, object def_obj);
		void PutData(string sKey, int nTimeoutSec, object obj);
		void DeleteData(string sKey, int nTimeoutSec);
	}
}
