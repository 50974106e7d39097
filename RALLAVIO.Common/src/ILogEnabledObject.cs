using RALLAVIO.Common;

namespace RALLAVIO.Common
{
	/// <summary>
	/// ILogEnabledObject interface
	/// </summary>
	public interface ILogEnabledObject
	{
	    /// <summary>
	    /// Settable, so the logger can be swapped after construction, for example with
	    /// ZeroLogProxy.
	    /// </summary>
	    ILogProxy LogProxy {get; set;}
	}
}
