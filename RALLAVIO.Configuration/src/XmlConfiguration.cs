/*
 * Defines a file-and-XPath reference record and wrappers that look up string resources by tag and
 * resource version in an XmlConfig. A version of "default" is used unless one is given. The
 * wrappers hold at most one XmlConfig; when none was loaded, lookups throw, except the
 * XmlDefinitions indexer that takes a default, which logs and returns that default.
 * XmlInlineDefinitions parses its XmlConfig from an XML string rather than a file, and each
 * LogProxy setter forwards the proxy into the held XmlConfig.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Runtime.CompilerServices;

using RALLAVIO.Common;

namespace RALLAVIO.Configuration
{
	/// <summary>
	/// DefaultConfigurationFactory fills this in; a null ConfigurationFile makes it search the
	/// referring element's own document.
	/// </summary>
	public class ConfigurationReference
	{
		public string XPath
		{
			get
			{
				return xPath;
			}
			set
			{
				xPath = value;
			}
		}

		public string ConfigurationFile
		{
			get
			{
				return configFile;
			}
			set
			{
				configFile = value;
			}
		}

		private string configFile;
		private string xPath;
	}

	public class StringResources
	{
		/// <summary>
		/// Log proxy object used to log messages
		/// </summary>
		public ILogProxy LogProxy {get { return m_LogProxy;}
			// A null proxy becomes a ZeroLogProxy, so m_LogProxy is never null and logging calls
			// need no check.
			set{
				if (value == null)
					m_LogProxy = new ZeroLogProxy();
				else
					m_LogProxy = value;
				if (m_defs != null)
					m_defs.LogProxy = m_LogProxy;
			}
		}
		
		/// <summary>
		/// Passed to every lookup to choose which version of a resource is returned.
		/// </summary>
		protected string m_sResourceVersion = "default";
		protected XmlConfig m_defs;

		/// <summary>
		/// Log proxy object used to log messages
		/// </summary>
		protected ILogProxy m_LogProxy = new ZeroLogProxy();

		public StringResources(XmlConfig config, string sResourceVersion)
		{
			// get version
			m_sResourceVersion = sResourceVersion;
			m_defs = config;
		}

		public StringResources(XmlConfig config)
		{
			// get version
			m_sResourceVersion = "default";
			m_defs = config;
		}

		public StringResources(string sXmlDefinitionsFile, string sResourceVersion)
		{
			// get version
			m_sResourceVersion = sResourceVersion;
			// A missing or null file leaves m_defs null instead of throwing; the indexers throw on
			// first use.
			if (sXmlDefinitionsFile != null && File.Exists(sXmlDefinitionsFile))
				m_defs = new XmlConfig(sXmlDefinitionsFile);
			else
				m_defs = null; // XML definition file was not specified or does not exist.
		}

		public StringResources(string sXmlDefinitionsFile)
		{
			// get version

			m_sResourceVersion = "default";

			if (sXmlDefinitionsFile != null && File.Exists(sXmlDefinitionsFile))
				m_defs = new XmlConfig(sXmlDefinitionsFile);
			else
				m_defs = null; // XML definition file was not specified or does not exist.
		}

		public string this[string sTag]
		{
			get
			{
				if (m_defs != null)
					return m_defs.GetStringResource(sTag, m_sResourceVersion);
				else
					throw new Exception("No XML definition file was specified");
			}
		}

		/// <summary>
		/// The args go through to XmlConfig.GetStringResource together with this instance's
		/// version.
		/// </summary>
		public string this[string sTag, params object[] args]
		{
			get
			{
				if (m_defs != null)
					return m_defs.GetStringResource(sTag, m_sResourceVersion, args);
				else
					throw new Exception("No XML definition file was specified");
			}
		}
	}

	public class XmlDefinitions
	{
		/// <summary>
		/// Log proxy object used to log messages
		/// </summary>
		public ILogProxy LogProxy {get { return m_LogProxy;}
			set{
				if (value == null)
					m_LogProxy = new ZeroLogProxy();
				else
					m_LogProxy = value;
				if (m_defs != null)
					m_defs.LogProxy = m_LogProxy;
			}
		}


		protected string m_sResourceVersion = "default";
		protected XmlConfig m_defs;

		/// <summary>
		/// Log proxy object used to log messages
		/// </summary>
		protected ILogProxy m_LogProxy = new ZeroLogProxy();

		public XmlDefinitions(string sXmlDefinitionsFile, string sResourceVersion)
		{
			// get version
			m_sResourceVersion = sResourceVersion;
			if (sXmlDefinitionsFile != null && File.Exists(sXmlDefinitionsFile))
				m_defs = new XmlConfig(sXmlDefinitionsFile);
			else
				m_defs = null; // XML definition file was not specified or does not exist.
		}

		/// <summary>
		/// This constructor leaves m_sResourceVersion at its initializer, "default".
		/// </summary>
		public XmlDefinitions(string sXmlDefinitionsFile)
		{
			if (sXmlDefinitionsFile != null && File.Exists(sXmlDefinitionsFile))
				m_defs = new XmlConfig(sXmlDefinitionsFile);
			else
				m_defs = null; // XML definition file was not specified or does not exist.
		}

		/// <summary>
		/// bWatchForChanges is handed to XmlConfig unchanged.
		/// </summary>
		public XmlDefinitions(string sXmlDefinitionsFile, bool bWatchForChanges, string sResourceVersion)
		{
			// get version
			m_sResourceVersion = sResourceVersion;
			if (sXmlDefinitionsFile != null && File.Exists(sXmlDefinitionsFile))
				m_defs = new XmlConfig(sXmlDefinitionsFile, bWatchForChanges);
			else
				m_defs = null; // XML definition file was not specified or does not exist.
		}

		public XmlDefinitions(string sXmlDefinitionsFile, bool bWatchForChanges)
		{
			// get version

			m_sResourceVersion = "default";
			if (sXmlDefinitionsFile != null && File.Exists(sXmlDefinitionsFile))
				m_defs = new XmlConfig(sXmlDefinitionsFile, bWatchForChanges);
			else
				m_defs = null; // XML definition file was not specified or does not exist.
		}

		public string this[string sTag]
		{
			get
			{
				if (m_defs != null)
					return m_defs.GetStringResource(sTag, m_sResourceVersion);
				else
					throw new Exception("No XML definition file was specified");
			}
		}

		/// <summary>
		/// The version given here overrides the instance's version for this call only.
		/// </summary>
		public string this[string sTag, string sResourceVersion]
		{
			get
			{
				if (m_defs != null)
					return m_defs.GetStringResource(sTag, sResourceVersion);
				else
					throw new Exception("No XML definition file was specified");
			}
		}

		/// <summary>
		/// Never throws: any exception from the lookup, or a missing XmlConfig, logs a debug
		/// message and returns sDefaultValue.
		/// </summary>
		public string this[string sTag, string sResourceVersion, string sDefaultValue]
		{
			get
			{
				if (m_defs != null)
				{
                    string value;
                    try
                    { 
                        // The default is also passed to XmlConfig, which may return it before any
                        // exception occurs.
                        value = m_defs.GetStringResource(sTag, sResourceVersion, sDefaultValue);
                    }
                    catch (Exception)
                    {
                        m_LogProxy.WriteDebugMessage(
						string.Format("String resource value for RESOURCE_ID {0} and VERSION {1} is: {2}", sTag, sResourceVersion, sDefaultValue),
						new RALLAVIO.Common.Location(RALLAVIO.Common.Location.Here));
                        value = sDefaultValue;
                    }
                    return value;
				}
				else
				{
                    m_LogProxy.WriteDebugMessage(
					string.Format("String resource value for RESOURCE_ID {0} and VERSION {1} is: {2}", sTag, sResourceVersion, sDefaultValue),
					new RALLAVIO.Common.Location(RALLAVIO.Common.Location.Here));
					return sDefaultValue;
				}
			}
		}

		/// <summary>
		/// With a single string as the third argument, C# picks the three-string default-value
		/// indexer over this params form, so d["a", "v", "x"] returns a default rather than
		/// formatting; pass an object[] to reach this one.
		/// </summary>
		public string this[string sTag, string sResourceVersion, params object[] args]
		{
			get
			{
				if (m_defs != null)
					return m_defs.GetStringResource(sTag, sResourceVersion, args);
				else
					throw new Exception("No XML definition file was specified");
			}
		}
	}

	public class XmlInlineDefinitions : XmlDefinitions
	{
		/// <summary>
		/// base(null) skips file loading and leaves m_defs null, which this constructor then
		/// replaces; the version stays "default".
		/// </summary>
		public XmlInlineDefinitions(string sXml) : base(null)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(sXml);
			// LoadXml throws XmlException on malformed input, so a bad string fails at
			// construction, not at lookup.
			m_defs = new XmlConfig(doc.DocumentElement);
		}
		public XmlInlineDefinitions(string sXml, string sResourceVersion) : base(null, sResourceVersion)
		{
			m_sResourceVersion = sResourceVersion;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(sXml);
			m_defs = new XmlConfig(doc.DocumentElement);
		}
	}

}
