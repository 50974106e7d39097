/*
 * Holds the header, delimiter and id that every formatter shares, and leaves Format to subclasses.
 * Subclass constructors set their own header and delimiter. Initialize then overrides these only
 * with values present in the configuration, and takes the id from the parent element's id
 * attribute.
 */
using RALLAVIO;
using RALLAVIO.Logging;
using RALLAVIO.Configuration;
using System.Xml;

namespace RALLAVIO.Logging
{
	////		<logFormatter files="LogFormatterBase.cs">
	////			<config>
	////				<header>_______________________________________________________________________</header>
	////				<delimiter> | </delimiter>
	////			</config>
	////		</logFormatter>
	public abstract class LogFormatterBase : ILogFormatter, IConfigurationObject
	{
		protected string m_sHeader = "_______________________________________________________________________";
		protected string m_sDelimiter = " | ";
		protected string m_sId = string.Empty;

		public LogFormatterBase()
		{
		}

		public LogFormatterBase(string sId)
		{
			m_sId = sId;
		}

		public string Header
		{
			get
			{
				return m_sHeader;
			}

			set
			{
				m_sHeader = value;
			}
		}

		public string Delimiter
		{
			get
			{
				return m_sDelimiter;
			}
			set
			{
				m_sDelimiter = value;
			}
		}

		public abstract string Format(LogEntry log_entry);


		public virtual IConfigurationView GetView(bool bEditable)
		{
			return null;
		}
		
		public virtual string Id
		{
			get
			{
				return m_sId;
			}
			set
			{
				m_sId = value;
			}
		}
		
		public virtual XmlElement GetConfigurationSection( IConfigurationObjectFactory config_factory)
		{
			return null;
		}
		
		public virtual void Initialize( XmlElement configuration_section)
		{
			XmlConfig config = new XmlConfig(configuration_section);
			m_sId = config.GetString("parent::*/@id");
			m_sHeader = config.GetString(tag.header, m_sHeader); 
			m_sDelimiter = config.GetString(tag.delimiter, m_sDelimiter); 
		}
		
		/// <summary>
		/// These are the element names read under the configuration section; subclasses extend this
		/// class with their own names.
		/// </summary>
		public abstract class tag
		{
			public const string header = "header";
			public const string delimiter = "delimiter";
		}
	}
}
