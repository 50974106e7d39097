using System;
using System.Xml;
using RALLAVIO.Common;

namespace RALLAVIO.Configuration
{
	/// <summary>
	/// Creates configuration objects from XML elements.
	/// </summary>
	public class SimpleConfigurationFactory : IConfigurationObjectFactory
	{
		#region tag
		/// <summary>
		/// Tag names used by the default overloads when reading and describing a configuration
		/// object.
		/// </summary>
		public abstract class tag
		{
			public const string configuration_section = "configuration_section";
			public const string assembly_tag = "assembly";
			public const string class_tag = "class";
			public const string id = "id";
		}
		#endregion

		public SimpleConfigurationFactory()
		{
		}
		#region IConfigurationObjectFactory Members

		/// <summary>
		/// Create an object using configuration settings
		/// 
		/// Default tag names
		/// configuration section = "configuration_section";
		/// assembly name = "assembly";
		/// class name = "class";
		/// 
		/// </summary>
		/// <param name="elem">Xml document element that contains information about 
		/// an object to be created</param>
		/// <returns>An instance of an object created using the provided class name and 
		/// assembly name</returns>
		public IConfigurationObject CreateObject(XmlElement elem)
		{
			// Reads assembly and class from the element itself, then hands the
			// "configuration_section" child, or the element when that child is absent, to the new
			// object.
			return CreateObject(elem, tag.configuration_section, tag.assembly_tag, tag.class_tag);
		}
		/// <summary>
		/// Create an object using configuration settings
		/// </summary>
		/// <param name="elem">Xml document element that contains information about 
		/// an object to be created</param>
		/// <param name="sAssembly">Assembly name</param>
		/// <param name="sClass">Class name</param>
		/// <returns>An instance of an object created using the provided class name and 
		/// assembly name</returns>
		public IConfigurationObject CreateObject(XmlElement elem, string sAssembly, string sClass)
		{
			// Falls back to the whole element when no section child exists, so the object always
			// receives a non-null element to initialize from.
			XmlElement objInitElement = elem.SelectSingleNode(tag.configuration_section) as XmlElement;
			if( objInitElement == null )
				objInitElement = elem;

			// The cast yields null when the created type does not implement IConfigurationObject;
			// that case is reported as a plain exception instead of an invalid cast.
			IConfigurationObject ret = ObjectFactory.CreateObject(sAssembly, sClass) as IConfigurationObject;
			if( ret != null )
				ret.Initialize(objInitElement);
			else
				throw new Exception("Configuration object was not created");

			return ret;
		}

		/// <summary>
		/// Create an object by reading the class, assembly and configuration information 
		/// from an xml element.
		/// </summary>
		/// <param name="elem">Xml document element that contains information about 
		/// an object to be created</param>
		/// <param name="sConfigPropElementName">The element name that contains initialization information</param>
		/// <param name="sAssemblyElementName">The element name that specifies an object's assembly</param>
		/// <param name="sClassElementName">The element name that specifies an object's class</param>
		/// <returns>IConfigurationObject</returns>
		public IConfigurationObject CreateObject(XmlElement elem, string sConfigPropElementName, string sAssemblyElementName, string sClassElementName)
		{
			// get assembly name
			XmlNode node = elem.SelectSingleNode("@"+sAssemblyElementName);
			// The attribute form wins over a child element of the same name; the child is only
			// read when no attribute exists.
			if (node == null)
			{
				node = elem.SelectSingleNode(sAssemblyElementName);
				if (node == null)
					throw new ArgumentException(string.Format("\"{0}\" is not found in the XML element", sAssemblyElementName));
			}
			// InnerText of an attribute or element gives its text, so both forms give the same
			// string for the same value.
			string sAssembly = node.InnerText;

			// Map path for a web test site execution
			if (sAssembly[1] != ':' && sAssembly.StartsWith("\\\\") == false)
				if (System.Web.HttpContext.Current != null)
					sAssembly = System.Web.HttpContext.Current.Server.MapPath(@"bin\" + sAssembly);

			// get class name
			node = elem.SelectSingleNode("@"+sClassElementName);
			// Same attribute-then-element lookup as the assembly name.
			if (node == null)
			{
				node = elem.SelectSingleNode(sClassElementName);
				if (node == null)
					throw new ArgumentException(string.Format("\"{0}\" is not found in the XML element", sClassElementName));
			}
			string sClass = node.InnerText;


			// find initialization section of an object
			XmlElement objInitElement = elem.SelectSingleNode(sConfigPropElementName) as XmlElement;
			// Initialization is done only after both names were found, so a missing name throws
			// before any object is created.
			if( objInitElement == null )
				objInitElement = elem;

			// create object
			IConfigurationObject ret = ObjectFactory.CreateObject(sAssembly, sClass) as IConfigurationObject;
			if( ret != null )
				ret.Initialize(objInitElement);
			else
				throw new Exception("Configuration object was not created");

			return ret;
		}


		/// <summary>
		/// Create complete configuration object element
		/// 
		/// Default tag names
		/// configuration section = "configuration_section";
		/// assembly name = "assembly";
		/// class name = "class";
		/// 
		/// </summary>
		/// <param name="cobj">Configuration object</param>
		/// <param name="sElementName">Element name. If string is null or empty then element name will be the same as configuration section name</param>
		/// <returns>Configuration object element</returns>
		public XmlElement CreateConfigurationObjectElement(IWritableConfigurationObject cobj, string sElementName)
		{
			return CreateConfigurationObjectElement(cobj, sElementName, tag.assembly_tag, tag.class_tag, tag.configuration_section);
		}

		/// <summary>
		/// Create complete configuration object element
		/// </summary>
		/// <param name="cobj">Configuration object</param>
		/// <param name="sElementName">Element name. If string is null or empty then element name be the same as configuration section name</param>
		/// <returns>Configuration object element</returns>
		public XmlElement CreateConfigurationObjectElement(IWritableConfigurationObject cobj, string sElementName, string sAssemblyElementName, string sClassElementName, string sConfigurationSectionName)
		{
			// Written as DefaultConfigurationFactory writes it, which this factory's CreateObject reads.
			return new DefaultConfigurationFactory().CreateConfigurationObjectElement(cobj, sElementName, sAssemblyElementName, sClassElementName, sConfigurationSectionName);
		}
		
		/// <summary>
		/// Get an element that should be used as a configuration section
		/// </summary>
		public XmlElement GetEmptyConfigurationSectionElement()
		{
			return new DefaultConfigurationFactory().GetEmptyConfigurationSectionElement();
		}
		#endregion
}
}
