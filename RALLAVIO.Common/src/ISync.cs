using RALLAVIO.Common;

namespace RALLAVIO.Common
{
	/// <summary>
	/// ISynchronizable interface
	/// </summary>
	public interface ISync
	{
		/// <summary>
		/// Named as a lock pair; the interface sets no rule on reentrancy or timeouts.
		/// </summary>
		void Acquire();
		void Release();
	}
}
