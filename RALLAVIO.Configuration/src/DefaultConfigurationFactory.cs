using System;
using System.Xml;
using RALLAVIO.Common;

namespace RALLAVIO.Configuration
{
	public class DefaultConfigurationFactory : IConfigurationObjectFactory
	{
		#region tag
		/// <summary>
		/// Tag names for the defaults, plus "file" and "xpath" attributes that let an element refer
		/// to its description elsewhere.
		/// </summary>
		public abstract class tag
		{
			public const string configuration_section = "configuration_section";
			public const string initialization_section = "initialization_section";
			public const string assembly_tag = "assembly";
			public const string class_tag = "class";
			public const string id = "id";
			public const string file = "file";
			public const string xpath = "xpath";
		}
		#endregion

		public DefaultConfigurationFactory()
		{
		}
		#region IConfigurationObjectFactory Members

		/// <summary>
		/// Create an object using configuration settings
		/// 
		/// Default tag names
		/// configuration section = "initialization_section" or "configuration_section";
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
			// The initialization section is tried first; the configuration section and then the
			// element itself are the fallbacks.
			return CreateObject(elem, tag.configuration_section, tag.initialization_section, tag.assembly_tag , tag.class_tag);
		}

		public IConfigurationObject CreateObject(XmlElement elem, string sConfigPropElementName, string sAssemblyElementName, string sClassElementName)
		{
			return CreateObject(elem, sConfigPropElementName, tag.initialization_section, sAssemblyElementName , sClassElementName);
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
			// Order of preference: initialization_section, then configuration_section, then the
			// element itself.
			XmlElement objInitElement = elem.SelectSingleNode(tag.initialization_section) as XmlElement;
			if( objInitElement == null )
			{
				objInitElement = elem.SelectSingleNode(tag.configuration_section) as XmlElement;
				if( objInitElement == null )
					objInitElement = elem;
			}
			IConfigurationObject ret = ObjectFactory.CreateObject(sAssembly, sClass) as IConfigurationObject;
			if( ret != null )
				ret.Initialize(objInitElement);
			else
				throw new Exception("Configuration object was not created");

			return ret;
		}

		/// <summary>
		/// Returns null unless an "xpath" attribute exists; a "file" attribute alone is ignored.
		/// </summary>
		protected ConfigurationReference GetConfigurationReference(XmlElement elem)
		{
			ConfigurationReference cfgRef = new ConfigurationReference(); 
			if (elem.HasAttribute(tag.file))
				cfgRef.ConfigurationFile = elem.GetAttribute(tag.file);
			else
				cfgRef.ConfigurationFile = null;

			if (elem.HasAttribute(tag.xpath))
				cfgRef.XPath = elem.GetAttribute(tag.xpath);
			else
				return null;

			return cfgRef;
		}
		protected XmlElement GetReferenceElement(XmlElement elem)
		{
			// check for reference
			ConfigurationReference cfgRef = GetConfigurationReference(elem);
			if (cfgRef == null) return null;
			
			XmlDocument doc;
			if (cfgRef.ConfigurationFile == null) 
			{
				// Without a file, the XPath is evaluated against the document that owns the
				// element.
				doc = elem.OwnerDocument;
			}
			else
			{
				doc = new XmlDocument();
				// Loads the file each time a reference is resolved; nothing is cached.
				doc.Load(cfgRef.ConfigurationFile);
			}
			// Null when the XPath matches nothing; the caller then keeps the original element.
			return (XmlElement)doc.SelectSingleNode(cfgRef.XPath);
		}
		/// <summary>
		/// When the element carries a reference, all following lookups run on the referenced
		/// element instead.
		/// </summary>
		public IConfigurationObject CreateObject(XmlElement elem, string sConfigPropElementName, string sDefaultConfigPropElementName, string sAssemblyElementName, string sClassElementName)
		{
			XmlElement refElement = GetReferenceElement(elem);
			if (refElement != null)
				elem = refElement;


			// get assembly name
			XmlNode node = elem.SelectSingleNode(sAssemblyElementName);
			// Names may be given with or without "@"; the other form is tried when the first finds
			// nothing, so "assembly" and "@assembly" both accept an attribute or a child element.
			if (node == null)
			{
				if (sAssemblyElementName.StartsWith("@"))
				{
					node = elem.SelectSingleNode(sAssemblyElementName.Substring( 1 ));
					if (node == null)
						throw new ArgumentException(string.Format("\"{0}\" is not found in the XML element", sAssemblyElementName));
				}
				else
				{
					node = elem.SelectSingleNode("@"+sAssemblyElementName);
					if (node == null) 
						throw new ArgumentException(string.Format("\"{0}\" is not found in the XML element", sAssemblyElementName));
				}
			}
			// An assembly name of one character makes the index check below throw.
			string sAssembly = node.InnerText;
			// Map path for a web test site execution
			if (sAssembly[1] != ':' && sAssembly.StartsWith("\\\\") == false)
				if (System.Web.HttpContext.Current != null)
					sAssembly = System.Web.HttpContext.Current.Server.MapPath(@"bin\" + sAssembly);

			// get class name
			node = elem.SelectSingleNode(sClassElementName);
			// Same two-form lookup as the assembly name.
			if (node == null)
			{
				if (sClassElementName.StartsWith("@"))
				{
					node = elem.SelectSingleNode(sClassElementName.Substring( 1 ));
					if (node == null)
						throw new ArgumentException(string.Format("\"{0}\" is not found in the XML element", sClassElementName));
				}
				else
				{
					node = elem.SelectSingleNode("@"+sClassElementName);
					if (node == null) 
						throw new ArgumentException(string.Format("\"{0}\" is not found in the XML element", sClassElementName));
				}
			}
			string sClass = node.InnerText;


			// find default initialization section
			XmlElement objDefaultInitElement = elem.SelectSingleNode(sDefaultConfigPropElementName) as XmlElement;

			// The default section wins; otherwise the configuration section, then the element
			// itself, as in the shorter overload.
			if( objDefaultInitElement == null )
			{
				// if no defaults - try to find initialization_section or configuration_section node
				XmlElement objInitElement = elem.SelectSingleNode(sConfigPropElementName) as XmlElement;
				if( objInitElement == null )
					objInitElement = elem;
				objDefaultInitElement = objInitElement;
			}

			// create and initialize object
			IConfigurationObject ret = ObjectFactory.CreateObject(sAssembly, sClass) as IConfigurationObject;
			if( ret != null )
				ret.Initialize(objDefaultInitElement);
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
			// The new element lives in its own document, so the returned element is not attached
			// to any document the caller already has.
			XmlDocument doc = new XmlDocument();
			// A null or empty name takes the configuration section name.
			XmlElement nodeElement = doc.CreateElement(sElementName == null || sElementName == String.Empty ? sConfigurationSectionName : sElementName);

			doc.AppendChild(nodeElement);

			// set object ID
			if (cobj.Id != null && cobj.Id != String.Empty)
				doc.DocumentElement.SetAttribute(tag.id, cobj.Id);

			// set object assembly & class
			if (sAssemblyElementName.StartsWith("@")) 
				doc.DocumentElement.SetAttribute(sAssemblyElementName.Substring(1), ObjectFactory.GetAssemblyName(cobj));
			else
			{
				nodeElement = doc.CreateElement(sAssemblyElementName);
				nodeElement.InnerText = ObjectFactory.GetAssemblyName(cobj);
				doc.DocumentElement.AppendChild(nodeElement);
			}

			// A leading "@" writes the name as an attribute, otherwise as a child element,
			// mirroring how CreateObject reads it.
			if (sClassElementName.StartsWith("@"))
				doc.DocumentElement.SetAttribute(sClassElementName.Substring(1), ObjectFactory.GetClassName(cobj));
			else
			{
				nodeElement = doc.CreateElement(sClassElementName);
				nodeElement.InnerText = ObjectFactory.GetClassName(cobj);
				doc.DocumentElement.AppendChild(nodeElement);
			}

			// insert configuration section
			XmlElement configSection = cobj.GetConfigurationSection(this);
			// The object builds its section through this factory; ImportNode copies it because a
			// node from another document cannot be appended directly.
			if (configSection != null)
			{
				// import element from other document
				nodeElement = doc.ImportNode(configSection, true) as XmlElement;
				doc.DocumentElement.AppendChild(nodeElement);
			}
			else
			{
				// if no confguration XML element was generated, generate empty one
				nodeElement = doc.CreateElement(sConfigurationSectionName);
				doc.DocumentElement.AppendChild(nodeElement);
			}
			
			return doc.DocumentElement;
		}
		/// <summary>
		/// Returns the root of a new document holding only an empty "configuration_section"
		/// element.
		/// </summary>
		public XmlElement GetEmptyConfigurationSectionElement()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement section = doc.CreateElement(tag.configuration_section);
			doc.AppendChild(section);
			return doc.DocumentElement;
		}
		#endregion
	}
}
