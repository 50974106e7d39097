using System;
using System.Xml;
using RALLAVIO.Configuration;

namespace RALLAVIO.Data
{
	/// <summary>
	/// Holds one SQL statement and its ordered parameter names, loaded from an XML configuration
	/// element.
	/// </summary>
	public class SqlStatement: IConfigurationObject
	{
		#region private members
		private string id;
		private string sql;
		private string[] parameters;
		protected readonly char[] delimiters = {',',';'};
		/// <summary>
		/// The plain space is not listed because it is the replacement character.
		/// </summary>
		protected readonly char[] white_space = {'\t','\n','\v','\f','\r'};
		#endregion

		#region public properties
		public string[] Parameters 
		{
			get { return parameters; } 
			set { parameters = value; } 
		}
		public string Sql 
		{
			get { return sql; } 
			set { sql = value; } 
		}

		#endregion

		#region IConfigurationObject

		public void Initialize(XmlElement configuration_section)
		{
			XmlConfig cfg = new XmlConfig(configuration_section);

			// Get ID
			id = cfg.GetString("@id");

			// Each tab, newline, vertical tab, form feed and carriage return becomes one space, so
			// "a\r\nb" becomes "a  b"; inner runs are not collapsed and only the ends are trimmed.
			string rawSql;
			// Get SQL
			rawSql = cfg.GetString("sql");
			// Replace whitespace characters with plain spaces.
			for(int i=0;i<white_space.Length;i++)
			{
				rawSql = rawSql.Replace(white_space[i],' ');
			}
			sql = rawSql.Trim();

			// Get parameters.
			string raw_param;
			raw_param = cfg.GetString("parameters");
			// Commas and semicolons both separate names, and empty entries are dropped, so "a,
			// b;;c" gives three names. Entries made only of spaces survive the split and trim to
			// empty strings.
			parameters = raw_param.Split(delimiters,StringSplitOptions.RemoveEmptyEntries);
			for(int j=0;j<parameters.Length;j++)
			{
				parameters[j] = parameters[j].Trim();
			}
		}

		public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
		{
			return null;
		}

		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		public string Id
		{
			get{ return id;}
			// Assignments are ignored; the id comes only from the "@id" attribute read in
			// Initialize.
			set{}
		}
		#endregion

	}
}
