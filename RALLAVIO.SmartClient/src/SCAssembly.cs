/*
 * Describes one assembly the smart client keeps current: its local folder and name, its installed
 * file version, a status object the controller fills in, and actions to run before and after it is
 * replaced. Initialize loads these from an XML section and turns the configured child objects into
 * update actions. Serialization keeps only the id, name and directory, so a deserialized instance
 * starts with fresh status and no actions.
 */
using System;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Runtime.Serialization;
using RALLAVIO.Configuration;
using RALLAVIO.Common;

namespace RALLAVIO.SmartClient
{
	[Serializable()]
	public class SCAssembly : ISCFile, IConfigurationObject, ISerializable
	{
		#region Members
		protected string m_sFileName;
		protected string m_sDirectory;
		protected string m_sId = string.Empty;
		/// <summary>
		/// Has no setter and is only read through Status, so the controller's flag changes during
		/// check, download and update accumulate on this one instance.
		/// </summary>
		protected SCFileStatus	m_status = new SCFileStatus();
		
		/// <summary>
		/// With empty arrays, the controller's loop over actions runs nothing when none are
		/// configured.
		/// </summary>
		protected IUpdateAction[] m_PreActions = new IUpdateAction[] { };
		protected IUpdateAction[] m_PostActions = new IUpdateAction[] { };
		#endregion

		#region constructors
		/// <summary>
		/// Constructor
		/// </summary>
		public SCAssembly()
		{
			m_sFileName = null;
			m_sDirectory = ".";
		}
		/// <summary>
		/// Create an SCAssembly object
		/// </summary>
		/// <param name="sName">File name of the assembly</param>
		public SCAssembly(string sName)
		{
			m_sFileName = sName;
			m_sDirectory = ".";
		}
		/// <summary>
		/// Create an SCAssembly object
		/// </summary>
		/// <param name="sName">File name of the assembly</param>
		/// <param name="sDirectory">Full directory path for the assembly (assuming it resides on CE)</param>
		public SCAssembly(string sName, string sDirectory)
		{
			m_sFileName = sName;
			m_sDirectory = sDirectory;
		}
		#endregion
		
		#region File properties
        public string FileName
		{
			get { return m_sFileName; }
			set { m_sFileName = value; }
		}

		/// <summary>
		/// The same value is appended to the source and temp folders, e.g. source "S:\pkg\" + ".\"
		/// + "App.dll" gives "S:\pkg\.\App.dll"; a null directory makes the getter throw.
		/// </summary>
		public string Directory
		{
			// Returns the directory with a trailing separator so callers can concatenate the file
			// name directly.
			get { if(m_sDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())) return m_sDirectory; return m_sDirectory + Path.DirectorySeparatorChar; }
			set { m_sDirectory = value; }
		}

		/// <summary>
		/// A missing file gives an empty string, which fails version parsing in the controller's
		/// comparison and sorts before any source version, so the file counts as needing an update.
		/// </summary>
		public string CurrentVersion
		{
			get
			{
				string url = (Directory + m_sFileName);
				if(File.Exists(url))
				{
					FileVersionInfo info = FileVersionInfo.GetVersionInfo(url);
					return info.FileVersion;
				}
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
		/// A configured object that does not implement IUpdateAction throws InvalidCastException
		/// here, which ends Initialize.
		/// </summary>
		protected IUpdateAction[] ConvertConfigObjArrayToActionArray(IConfigurationObject[] objs)
		{
			IUpdateAction[] actions = new IUpdateAction[objs.Length];
			for(int ii=0;ii<objs.Length;ii++) { actions[ii] = (IUpdateAction)(objs[ii]); }
			return actions;
		}
		#endregion
		
		#region ISerializable Methods
		/// <summary>
		/// Field initializers still run, so the status is new and both action arrays are empty.
		/// </summary>
		public SCAssembly(SerializationInfo info, StreamingContext context)
		{
			m_sId = info.GetString("m_sId");
			m_sFileName = info.GetString("m_sFileName");
			m_sDirectory = info.GetString("m_sDirectory");
		}

		/// <summary> Method of the ISerializable interface to extract data from the Config object.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("m_sId",m_sId);
			info.AddValue("m_sFileName",m_sFileName);
			info.AddValue("m_sDirectory",m_sDirectory);
		}
		#endregion
	}
}
