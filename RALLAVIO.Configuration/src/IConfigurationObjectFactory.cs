/*
 * Contract for building configuration objects from XML elements and turning writable objects back
 * into XML elements; overloads let callers pass the assembly and class, or the names of the
 * elements that hold them.
 */
using System.Xml;

namespace RALLAVIO.Configuration
{
	public interface IConfigurationObjectFactory
	{
        IConfigurationObject CreateObject(XmlElement elem);
        IConfigurationObject CreateObject(XmlElement elem, string sAssembly, string sClass);
        IConfigurationObject CreateObject(XmlElement elem, string sConfigPropElementName, string sAssemblyElementName, string sClassElementName);
        /// <summary>
        /// Takes an IWritableConfigurationObject, so only objects that can produce their own
        /// section can be turned back into XML.
        /// </summary>
        XmlElement CreateConfigurationObjectElement(IWritableConfigurationObject cobj, string sElementName);
        XmlElement CreateConfigurationObjectElement(IWritableConfigurationObject cobj, string sElementName, string sAssemblyElementName, string sClassElementName, string sConfigurationSectionName);
        XmlElement GetEmptyConfigurationSectionElement();
	}
}
