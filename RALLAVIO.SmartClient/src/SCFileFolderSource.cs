using System;
using System.Xml;
using System.Diagnostics;
using System.IO;
using RALLAVIO.Configuration;
using RALLAVIO.Common;

namespace RALLAVIO.SmartClient
{
	/// <summary>
	/// Source that reads updates from a local or shared folder; every path is the folder, then the
	/// file's Directory, then its FileName.
	/// </summary>
	public class SCFileFolderSource : ISCSource, IConfigurationObject
	{
		#region Members
		protected string m_sUrl;
		protected string m_sId = string.Empty;
		protected ILogProxy	m_LogProxy = new ZeroLogProxy();
		#endregion
		
		#region Constructors
		/// <summary>
		/// Default constructor.
		/// </summary>
		public SCFileFolderSource()
		{
			m_sUrl = null;
		}
		
		/// <summary>
		/// Create a SCFileFolderSource object from a folder string.
		/// </summary>
		/// <param name="sUrl">The source folder.</param>
		public SCFileFolderSource(string sUrl)
		{
			m_sUrl = sUrl;
			// The trailing separator lets file paths be built by plain concatenation; a null
			// folder throws here.
			if(!m_sUrl.EndsWith(Path.DirectorySeparatorChar.ToString())) { m_sUrl += Path.DirectorySeparatorChar; }
		}
		#endregion

		#region IConfigurationObject methods
		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		public string Id 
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

		/// <summary>
		/// Returns the XmlConfiguration node, where the element name and attributes specify the actual class of this object to be created,
		/// and the inner text of the "url" element specifies the source folder.
		/// </summary>
		public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
		{
			XmlElement element = config_factory.GetEmptyConfigurationSectionElement();

			XmlDocument doc = element.OwnerDocument;

			XmlElement sub_element = doc.CreateElement("url");
			sub_element.InnerText = m_sUrl;
			element.AppendChild(sub_element);
			
			return element;
		}

		/// <summary>
		/// Instantiate a ConfigurationObject from an xml configuration node.
		/// </summary>
		public void Initialize(XmlElement configuration_section)
		{
			XmlConfig config = new XmlConfig(configuration_section);
			m_sId = config.GetString("parent::*/@id",string.Empty);
			m_sUrl = config.GetString("url");
			// A missing "url" value would throw on EndsWith, so configuration must supply it.
			// GetConfigurationSection writes the folder under "url" too.
			if(!m_sUrl.EndsWith(Path.DirectorySeparatorChar.ToString())) { m_sUrl += Path.DirectorySeparatorChar; }
		}
		#endregion 

		#region SCSource methods
		/// <summary>
		/// SCSource Url
		/// </summary>
		public string Url
		{
			// The setter appends the separator as the constructor does, since the other members
			// build paths from the stored value.
			get { if(m_sUrl.EndsWith(Path.DirectorySeparatorChar.ToString())) return m_sUrl; return m_sUrl + Path.DirectorySeparatorChar; }
			set { m_sUrl = value; if(m_sUrl != null && !m_sUrl.EndsWith(Path.DirectorySeparatorChar.ToString())) { m_sUrl += Path.DirectorySeparatorChar; } }
		}

		public bool IsAvailable
		{
			// Any error while probing the folder is logged and reported as unavailable rather than
			// thrown.
			get { try { if(System.IO.Directory.Exists(m_sUrl)) return true; } 
				  catch(Exception ex) { m_LogProxy.WriteErrorMessage(ex,new Location(),true); }
				  return false; 
				}
		}

		public bool HasFile(ISCFile file)
		{
			string url = m_sUrl + file.Directory + file.FileName;
			return System.IO.File.Exists(url);
		}

		/// <summary>
		/// Returns either the version of the file if it does have one, or the last modified date if it doesn't.
		/// </summary>
		public string GetVersion(ISCFile file)
		{
			string url = m_sUrl + file.Directory + file.FileName;
			if(System.IO.File.Exists(url))
			{
				FileVersionInfo info = FileVersionInfo.GetVersionInfo(url);
				if(info.FileVersion == null || info.FileVersion == string.Empty) 
				{ 
					System.IO.FileInfo fileinfo = new System.IO.FileInfo(url); 
					return fileinfo.LastWriteTimeUtc.ToString("s"); 
				}
				return info.FileVersion;
			}
			// Callers check HasFile first; a file that vanishes between the two calls ends up
			// here.
			throw new Exception("The Smart Client Source File is missing: " + url);
		}
	
		public void DownloadFile(ISCFile file, string sTempFolder)
		{	
			// Creates the matching subfolder under the temp folder so the copy keeps the same
			// relative layout.
			System.IO.Directory.CreateDirectory(sTempFolder + file.Directory);
			string url = sTempFolder + file.Directory + file.FileName;
			System.IO.File.Copy(m_sUrl + file.Directory + file.FileName,url,true);
		}

		#region LogProxy
		public ILogProxy LogProxy
		{
			get { return m_LogProxy; }
			// A null log proxy is replaced by a no-op one, so logging calls never need a null
			// check.
			set { if(value == null) m_LogProxy = new ZeroLogProxy(); else m_LogProxy = value; }
		}
		#endregion
		#endregion
	}
}
