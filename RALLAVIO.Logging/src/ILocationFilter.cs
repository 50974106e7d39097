namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for ILocationFilter.
	/// </summary>
	public interface ILocationFilter
	{
		/// <summary>
		/// Returns true when an entry from the given location should be written.
		/// </summary>
		bool Passed(string sLocation);
	}
}
