/*
 * Contract for configuration objects that carry a settable Id and are set up from an XML element.
 */
using System.Xml;

namespace RALLAVIO.Configuration
{
	public interface IConfigurationObject
	{
		string Id { get; set; }
		void Initialize(XmlElement initialization_section);
	}
}
