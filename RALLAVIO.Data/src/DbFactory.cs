using System;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Security;

using RALLAVIO.Common;
using RALLAVIO.Configuration;

namespace RALLAVIO.Data {
	/// <summary>
	/// Class to create a new Database object based on settings in the XML configuration file
	/// </summary>
	public abstract class DbFactory {
		/// <summary>
		/// Protected constructor to prevent instantiation of the static class.
		/// </summary>
		protected DbFactory() { }

		#region CreateDatabase overloads
		// core implementation ///////
		/// <summary>
		/// Create a new Database object based on settings in <code>config</code>.
		/// </summary>
		/// <param name="config"><see cref="XmlConfig"/> instance for configuration file that contains Database configuration.</param>
		/// <param name="sDbDescriptorXpath">XPath to database configuration.</param>
		/// <returns>New Database instance.</returns>
		/// <remarks>
		/// This variant of <see cref="CreateDatabase"/> should be used when there is only one database
		/// provider defined in the configuration file.
		/// </remarks>
		/// <remarks>
		/// Pass this <code>config</code> parameter from the application if a test Database must be created
		/// for executing scripts that create/initialize the production Database.
		/// </remarks>
		public static IDb CreateDatabase(XmlConfig config, string sDbDescriptorXpath) {
			// Returns null, not an exception, when the configured object is not an IDb.
			return config.GetConfigObject(sDbDescriptorXpath) as IDb;
		}

		/// <summary>
		/// Create a database object using all configuration settings specified in the passed configuration file.
		/// </summary>
		/// <param name="sConfigFile">configuration file to use.</param>
		/// <param name="sDbDescriptorXpath">XPath to database configuration.</param>
		/// <returns>New Database instance.</returns>
		public static IDb CreateDatabase(string sConfigFile, string sDbDescriptorXpath) {
			XmlConfig cfg = new XmlConfig(sConfigFile);
			return cfg.GetConfigObject(sDbDescriptorXpath) as IDb;
		}
		/// <summary>
		/// Create a database object using the passed assembly/database class and connection parameters.
		/// </summary>
		/// <param name="sAssembly">Assembly containing database classes</param>
		/// <param name="sClass">Database class to use.</param>
		/// <param name="sConnectionString">Connection string.</param>
		/// <returns>New Database instance.</returns>
		public static IDb CreateDatabase(string sAssembly, string sClass, string sConnectionString) {
			// Builds a configuration section from the connection string. For "Server=a;Pwd=x=y"
			// this gives parameters Server="a" and Pwd="x=y", because each pair splits only on the
			// first '='.
			string sConfigSection = "<configuration_section><connection_string>";

			string[] connStringParams = sConnectionString.Split(';');
			foreach(string param in connStringParams) {
				// Skips empty segments, such as the one after a trailing ';'.
				if(param != null && param.Trim() != string.Empty) {
					string[] pair = param.Split(new char[] { '=' }, 2);
					// Escaping keeps characters like '<' or '&' in values from breaking the XML
					// built here. A segment without '=' becomes a parameter with an empty value.
					sConfigSection += String.Format("<parameter id=\"{0}\">{1}</parameter>", SecurityElement.Escape(pair[0]), pair.Length == 2 ? SecurityElement.Escape(pair[1]) : String.Empty);
				}
			}
			sConfigSection += "</connection_string></configuration_section>";

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(sConfigSection);

			return CreateDatabase(sAssembly, sClass, doc.DocumentElement);
		}

		/// <summary>
		/// Create a new <see cref="IDb"/> object based on the passed configuration section.
		/// </summary>
		/// <param name="sAssembly">The assembly containing the database class to create.</param>
		/// <param name="sClass">The class to create.</param>
		/// <param name="configuration_section">The configuration section to use.</param>
		/// <returns>The <see cref="IDb"/> object that was created.</returns>
		public static IDb CreateDatabase(string sAssembly, string sClass, XmlElement configuration_section) {
			// The class is created before its type is checked, so a class that is not an IDb also
			// ends up at the IDbInitializer exception.
			IDb database = ObjectFactory.CreateObject(sAssembly, sClass) as IDb;

			IDbInitializer dbInit = database as IDbInitializer;
			if(dbInit == null) {
				throw new Exception("Loaded Database class does not implement the IDbInitializer interface");
			}
			// Every database object must be initialized from the section before it is returned;
			// without this call, it would have no connection settings.
			dbInit.Initialize(configuration_section);
			return database;
		}
		/// <summary>
		/// Create a new Database object based on the passed configuration node and connection string.
		/// </summary>
		/// <remarks>
		/// Passed configuration node must be a Database descriptor node that contains child nodes for
		/// 'assembly', 'class', 'connection_string'.
		/// </remarks>
		/// <param name="config"><see cref="XmlConfig"/> object that encapsulates configuration document.</param>
		/// <param name="sDbDescriptorXpath">XPath to database configuration.</param>
		/// <param name="sConnectionString">Connection string.</param>
		/// <returns>New Database object</returns>
		public static IDb CreateDatabase(XmlConfig config, string sDbDescriptorXpath, string sConnectionString) {
			// The node must be an XmlElement with assembly and class children. Its own connection
			// settings are replaced by the passed connection string.
			XmlElement node = (XmlElement)config.GetNode(sDbDescriptorXpath);

			XmlConfig xConfig = new XmlConfig(node);

			string assembly = xConfig.GetString("assembly");
			string classname = xConfig.GetString("class");

			// create properly formatted sConfigSection from connection string.
			string sConfigSection = "<configuration_section><connection_string>";

			// Uses the same splitting rules as the three-argument overload.
			string[] connStringParams = sConnectionString.Split(';');
			foreach(string param in connStringParams) {
				if(param != null && param.Trim() != string.Empty) {
					string[] pair = param.Split(new char[] { '=' }, 2);
					sConfigSection += String.Format("<parameter id=\"{0}\">{1}</parameter>", SecurityElement.Escape(pair[0]), pair.Length == 2 ? SecurityElement.Escape(pair[1]) : String.Empty);
				}
			}
			sConfigSection += "</connection_string></configuration_section>";

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(sConfigSection);

			return CreateDatabase(assembly, classname, doc.DocumentElement);
		}
		#endregion
	}
}
