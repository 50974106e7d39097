/*
 * One update step that the controller runs around a file replacement.
 */
using RALLAVIO.Configuration;

namespace RALLAVIO.SmartClient
{
	public interface IUpdateAction
	{
		void Perform();
	}
}
