/*
 * Extends IConfigurationObject so an object can write its settings back as an XML section, with
 * the factory passed in.
 */
using System.Xml;

namespace RALLAVIO.Configuration
{
	public interface IWritableConfigurationObject : IConfigurationObject
	{
		XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory);
	}
}
