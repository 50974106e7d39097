/*
 * An empty class with only a parameterless constructor and no state.
 */
namespace RALLAVIO.Configuration.Settings
{
	public class XmlConfiguration
	{
		public XmlConfiguration()
		{
		}
	}
}
