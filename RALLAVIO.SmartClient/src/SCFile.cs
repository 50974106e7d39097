/*
 * Describes one non-assembly file the smart client keeps current. It mirrors the assembly variant,
 * except that its installed version is the file's last write time rather than a version resource.
 * The controller reads CurrentVersion, Directory and FileName to compare, download and replace the
 * file, and records progress in the shared Status object. Initialize loads the name, directory and
 * pre- and post-update actions from XML; serialization round-trips only the id, name and
 * directory.
 */
using System;
using System.Xml;
using System.IO;
using System.Runtime.Serialization;
using RALLAVIO.Configuration;

namespace RALLAVIO.SmartClient
{
	[Serializable()]
	public class SCFile : ISCFile , IConfigurationObject, ISerializable
	{
		#region Members
		protected string		m_sFileName;
		protected string		m_sDirectory;
		protected string m_sId = string.Empty;
		protected SCFileStatus	m_status = new SCFileStatus();
		
		protected IUpdateAction[] m_PreActions = new IUpdateAction[] { };
		protected IUpdateAction[] m_PostActions = new IUpdateAction[] { };
		#endregion

		#region constructors
		/// <summary>
		/// Constructor
		/// </summary>
		public SCFile()
		{
			m_sFileName = null;
			// "." resolves against the working directory; Directory turns it into ".\" so paths
			// join by concatenation.
			m_sDirectory = ".";
		}
		/// <summary>
		/// Create an SCFile object
		/// </summary>
		/// <param name="sName">File name of the file</param>
		public SCFile(string sName)
		{
			m_sFileName = sName;
			m_sDirectory = ".";
		}
		/// <summary>
		/// Create an SCFile object
		/// </summary>
		/// <param name="sName">File name of the file</param>
		/// <param name="sDirectory">Full directory path for the file (assuming it resides on CE)</param>
		public SCFile(string sName, string sDirectory)
		{
			m_sFileName = sName;
			m_sDirectory = sDirectory;
		}
		#endregion
		
		#region SCFile properties
		public string FileName
		{
			get { return m_sFileName; }
			set { m_sFileName = value; }
		}

		public string Directory
		{
			get { if(m_sDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())) return m_sDirectory; return m_sDirectory + Path.DirectorySeparatorChar; }
			set { m_sDirectory = value; }
		}
		#endregion

		#region SCFile methods
		/// <summary>
		/// Uses the "s" sortable pattern yyyy-MM-ddTHH:mm:ss in UTC, so plain text comparison
		/// orders times; the folder source returns the same pattern for source files that carry no
		/// version.
		/// </summary>
		public string CurrentVersion
		{
			get
			{
				string url = (Directory + m_sFileName);
				if(File.Exists(url))
				{
					FileInfo info = new FileInfo(url);
					return info.LastWriteTimeUtc.ToString("s");
				}
				// With no local file the result is an empty string, which sorts before any
				// non-empty source value, so the file counts as outdated whenever the source has
				// it.
				return string.Empty;
			}
		}
		#endregion

		#region SCUpdatableObject properties
		public SCFileStatus	Status
		{
			get { return m_status; }
		}

		#region PreActions
		public IUpdateAction[] PreActions
		{
			get { return m_PreActions; }
			set { m_PreActions = value;	}
		}
		#endregion

		#region PostActions
		public IUpdateAction[] PostActions
		{
			get { return m_PostActions; }
			set { m_PostActions = value; }
		}
		#endregion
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

		public void Initialize(XmlElement configuration_section)
		{
			XmlConfig config = new XmlConfig(configuration_section);
			m_sId = config.GetString("parent::*/@id",string.Empty);
			m_sFileName = config.GetString("file_name");
			m_sDirectory = config.GetString("directory");
			m_PreActions = ConvertConfigObjArrayToActionArray(config.GetConfigObjects("pre_update_actions/update_action"));
			m_PostActions = ConvertConfigObjArrayToActionArray(config.GetConfigObjects("post_update_actions/update_action"));
		}

		/// <summary>
		/// An empty configured list gives an empty array; any element that is not an IUpdateAction
		/// throws on the cast.
		/// </summary>
		protected IUpdateAction[] ConvertConfigObjArrayToActionArray(IConfigurationObject[] objs)
		{
			IUpdateAction[] actions = new IUpdateAction[objs.Length];
			for(int ii=0;ii<objs.Length;ii++) { actions[ii] = (IUpdateAction)(objs[ii]); }
			return actions;
		}
		#endregion
		
		
		#region ISerializable Methods
		public SCFile(SerializationInfo info, StreamingContext context)
		{
			m_sId = info.GetString("m_sId");
			m_sFileName = info.GetString("m_sFileName");
			m_sDirectory = info.GetString("m_sDirectory");
		}

		/// <summary> Method of the ISerializable interface to extract data from the Config object.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// These three keys must match the names read back in the deserialization constructor.
			info.AddValue("m_sId",m_sId);
			info.AddValue("m_sFileName",m_sFileName);
			info.AddValue("m_sDirectory",m_sDirectory);
		}
		#endregion
	}
}
