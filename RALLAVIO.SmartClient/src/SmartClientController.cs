using System;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using RALLAVIO.Configuration;
using RALLAVIO.Common;


namespace RALLAVIO.SmartClient
{
	/// <summary>
	/// Runs the check, download and install cycle and hands leftovers to the launcher through the
	/// pending updates file.
	/// </summary>
	public class SmartClientController : IConfigurationObject
	{
		#region Members
		protected string m_sId;
		protected SCFileCollection	m_files;
		protected ISCSource	m_source;
		protected string	m_sTempFolder;
		/// <summary>
		/// Both file names come from application configuration and are passed to the launcher, so
		/// they must agree with what the launcher reads and writes.
		/// </summary>
		protected string	m_sPendingUpdatesFile = AppConfig.GetString("pending_updates_file","pending_updates.xml");
		protected string	m_sProcessedUpdatesFile = AppConfig.GetString("processed_updates_file","processed_updates.xml");
		protected ILogProxy	m_LogProxy = new ZeroLogProxy();
		#endregion

		#region Constructors
		/// <summary>
		/// Default constructor.
		/// </summary>
		public SmartClientController()
		{
			m_sId = string.Empty;
			m_files = null;
			m_source = null;
			m_sTempFolder = null;
		}
		/// <param name="files">The collection of files to be updated.</param>
		/// <param name="source">The SCSource containing the updates .</param>
		/// <param name="sTempFolder">The folder on the device where the files may be temporarily saved before they overrwite the existing files.</param>
		public SmartClientController(SCFileCollection files, ISCSource source, string sTempFolder)
		{
			m_sId = string.Empty;
			m_files = files;
			m_source = source;
			m_sTempFolder = sTempFolder;
			if(!m_sTempFolder.EndsWith(Path.DirectorySeparatorChar.ToString())) m_sTempFolder += Path.DirectorySeparatorChar;
		}
		#endregion
		
		#region SmartClientController properties
		#region LogProxy
		public ILogProxy LogProxy
		{
			get { return m_LogProxy; }
			set	{ if(value == null) m_LogProxy = new ZeroLogProxy(); else m_LogProxy = value;
				  if(m_source != null) m_source.LogProxy = m_LogProxy;
				}
		}
		#endregion
		
		#region Files
		/// <summary>
		/// Returns the file collection.
		/// </summary>
		public SCFileCollection Files
		{
			get { return m_files; }
		}
		#endregion

		#region AreUpdatesPending
		/// <summary>
		/// Counts files still sitting in the temp folder, meaning downloaded but not installed; it
		/// also sets UpdateExists on them as a side effect.
		/// </summary>
		public bool AreUpdatesPending
		{
			get
			{
				int nCount = 0;
				if(m_source != null && m_source.IsAvailable)
				{
					foreach( ISCFile file in m_files )
					{
						try
						{
							string url = m_sTempFolder + file.Directory + file.FileName;
							if(System.IO.File.Exists(url))
							{
								file.Status.UpdateExists = true;
								nCount++;
							}
						}
						catch(Exception ex)
						{
							file.Status.Message = ex.Message;
							m_LogProxy.WriteErrorMessage(ex,new Location(),true);
						}
					}
				}
				return (nCount>0);
			}
		}
		#endregion
		#endregion

		#region SmartClientController methods
		/// <summary>
		/// Execute the whole process of DownloadAndUpdate as defined in the SCConfiguration.
		/// </summary>
		///<param name="args">Command line arguments following the process name. These will be saved in the pending_updates.xml file</param>
		/// <param name="sConfigFile">xml configuration file where the SCController config object is found</param>
		/// <param name="sControllerElementName">The name of the node containing the SCController config object in the xml configuration file</param>
		/// <param name="logproxy">LogProxy object</param>
		public static void DownloadAndUpdate(string[] args, string sConfigFile, string sControllerElementName, ILogProxy logproxy)
		{
			XmlConfig config = new XmlConfig(sConfigFile);
			SmartClientController controller = (SmartClientController)config.GetConfigObject(sControllerElementName);
			controller.LogProxy = logproxy;
			controller.DownloadAndUpdate(args);
			if(controller.AreUpdatesPending) { controller.LogProxy.WriteWarningMessage("Some updates are still pending",new Location()); }
		}
		
		/// <summary>
		/// Single-function method (composed of one call to CheckForUpdates, one call to Download, and one call to Restart) that determines the need for and performs a 
		/// specific type of update.
		/// </summary>
		/// <param name="args">Command line arguments following the process name. These will be saved in the pending_updates.xml file</param>
		public void DownloadAndUpdate(string[] args)
		{
			// After a launcher restart the files were already replaced, so only post actions run
			// and no new check is made.
			if(WasRestarted(args)) { PerformPostactionsOnSucceededUpdates(); return; }
			// 3000 ms gives the current process time to exit before the launcher replaces its
			// files.
			this.DownloadAndUpdate(args,"smart_client_restarted",3000);
		}

		/// <summary>
		/// Indicate whether the program was restarted, assuming restart was ordered with the default "restarted indicator argument".
		/// </summary>
		public bool WasRestarted(string[] args)
		{
			return WasRestarted(args,"smart_client_restarted");
		}
		
		/// <summary>
		/// Indicate whether the program was restarted, assuming restart was ordered with a specific "restarted indicator argument".
		/// </summary>
		public bool WasRestarted(string[] args, string sRestartIndicatorArgument)
		{
			foreach(string arg in args)
				if(arg == sRestartIndicatorArgument)
					return true;
			return false;
		}

		public void PerformPostactionsOnSucceededUpdates()
		{
			LogProxy.WriteInfoMessage("Performing Post Actions for succeeded updates",new Location());
			XmlDocument doc = new XmlDocument();
			// Disables external entity and DTD resolution while loading the processed updates
			// file.
			doc.XmlResolver = null;
			doc.Load(m_sProcessedUpdatesFile);
			XmlNodeList nodeList = doc.SelectNodes("//update");
			// Each update is handled on its own so that one failure does not stop the post actions
			// of the others.
			foreach(XmlElement node in nodeList)
			{
				try
				{
					if(node.GetAttribute("status") == "succeeded")
					{
						string id = node.GetAttribute("id");
						LogProxy.WriteInfoMessage("Processsing: " + id,new Location());
						// Ids come from the processed file; an id not in the collection yields
						// null and is skipped.
						ISCFile file = Files[id];
						if(file != null)
						{
							PerformActions(file.PostActions);
						}
					}
				}
				catch(Exception ex)
				{
					LogProxy.WriteErrorMessage(ex,new Location(),true);
				}
			}
		}

		protected void PerformActions(IUpdateAction[] actions)
		{
			// Actions run in configured order; the first exception stops the rest and propagates
			// to the caller.
			foreach(IUpdateAction action in actions) { action.Perform(); }
		}

		/// <summary>
		/// Execute the whole update process.
		/// </summary>
		public void DownloadAndUpdate(string[] args, string sRestartIndicatorArgument, int nDelayMsec)
		{
			Location location = new Location();
			if(this.CheckForUpdates())
			{
				if (this.Download())
				{
					// Restart happens only when an install failed, usually because the target file
					// is locked by the running program.
					if(Files.UpdateCount>0)
						if (!Update())
						{
							this.LogProxy.WriteInfoMessage("Not all downloaded updates could be installed. Restarting the program",location);
							Restart(args, nDelayMsec, sRestartIndicatorArgument);
						}
				}
				else
				{
					foreach(ISCFile file in this.Files)
						if(file.Status.UpdateExists && !file.Status.Downloaded)
							this.LogProxy.WriteInfoMessage(string.Format("Update download failed for: {0} \nWith error: {1}",file.FileName,file.Status.Message),location);
				}
			}
		}
		#region CheckForUpdates
		/// <summary>
		/// Check the updateable objects for updates. Returns a boolean indicating whether there are updates available (true) or not (false).
		/// </summary>
		public bool CheckForUpdates()
		{
			Location location = new Location();
			int nCount = 0;
			if(m_source != null && m_source.IsAvailable)
			{
				foreach( ISCFile file in this.m_files )
				{
					try
					{
						this.LogProxy.WriteDebugMessage(string.Format("Checking \"{0}\" for updates",file.FileName),location);
						// Any exception marks just that file as failed.
						if(m_source.HasFile(file) && CompareVersions(file.CurrentVersion, m_source.GetVersion(file))<0)
						{
							this.LogProxy.WriteDebugMessage(string.Format("Update for \"{0}\" is available",file.FileName),location);
							file.Status.UpdateExists = true;
							nCount++;
						}
						else
							this.LogProxy.WriteDebugMessage(string.Format("No update for \"{0}\" is available",file.FileName),location);
					}
					catch(Exception ex)
					{
						file.Status.Message = ex.Message;
						m_LogProxy.WriteErrorMessage(ex,location,true);
					}
				}
			}
			return nCount>0;
		}

		/// <summary>
		/// Compares two versions as System.Version when both parse ("1.9.0.0" is older than
		/// "1.10.0.0"), else as text (file time stamps in the sortable "s" format).
		/// </summary>
		protected static int CompareVersions(string sCurrentVersion, string sSourceVersion)
		{
			Version current, source;
			if(Version.TryParse(sCurrentVersion, out current) && Version.TryParse(sSourceVersion, out source))
				return current.CompareTo(source);
			return sCurrentVersion.CompareTo(sSourceVersion);
		}
		#endregion

		#region Download
		public bool Download()
		{
			Location location = new Location();
			int nSuccessCount = 0;
			int nUpdateCount = 0;
			if(m_source != null && m_source.IsAvailable)
			{
				foreach(ISCFile file in m_files)
				{
					try
					{
						if(file.Status.UpdateExists)
						{
							nUpdateCount++;
							this.LogProxy.WriteDebugMessage(string.Format("Downloading update for \"{0}\"",file.FileName),location);
							m_source.DownloadFile(file,m_sTempFolder);
							file.Status.Downloaded = true;
							nSuccessCount++;
							this.LogProxy.WriteInfoMessage(string.Format("Update for \"{0}\" downloaded to the \"{1}\" folder",file.FileName,m_sTempFolder),location);
						}
					}
					catch(Exception ex)
					{
						file.Status.Message = ex.Message;
						m_LogProxy.WriteErrorMessage(ex,location,true);
					}
				}
			}
			// True when every flagged file was copied; zero flagged files also returns true.
			return (nUpdateCount == nSuccessCount);
		}
		#endregion
		
		#region Update
		public bool Update()
		{	
			Location location = new Location();
			this.LogProxy.WriteDebugMessage("Updating files",location);
			int nSuccessCount = 0;
			int nUpdateCount = 0;
			foreach(ISCFile file in m_files)
			{
				try
				{
					string url = m_sTempFolder + file.Directory + file.FileName;
					// Requires both the flag and the temp copy, so a file removed from temp after
					// download is skipped and not counted.
					if(file.Status.Downloaded && System.IO.File.Exists(url))
					{
						this.LogProxy.WriteDebugMessage(string.Format("Copying \"{0}\" to \"{1}\"",url,file.Directory + file.FileName),location);
						nUpdateCount++;
						
						PerformActions(file.PreActions);
						// The target is deleted first, so a running program that maps it keeps the old
						// file. If the delete or the copy throws, Updated stays false and the temp
						// file remains, so CreatePendingUpdatesFile lists it for the launcher.
						System.IO.File.Delete(file.Directory + file.FileName);
						System.IO.File.Copy(url,file.Directory + file.FileName,true);
						file.Status.Updated = true;
						PerformActions(file.PostActions);
						
						nSuccessCount++;

						this.LogProxy.WriteDebugMessage(string.Format("Deleting \"{0}\"",url),location);
						// The temp copy is deleted only after post actions succeed; a failed post
						// action leaves it, and AreUpdatesPending still reports it.
						System.IO.File.Delete(url);
					}
				}
				catch(Exception ex)
				{
					file.Status.Message = ex.Message;
					m_LogProxy.WriteErrorMessage(ex,location,true);
				}
			}
			return (nUpdateCount == nSuccessCount);
		}
		#endregion

		#region Restart
		/// <summary>
		/// Creates the pending updates file listing the downloaded updates that were not installed yet.
		/// </summary>
		protected void CreatePendingUpdatesFile()
		{
			// writing downloaded updates to the pending updates file
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("updates"));
			foreach(ISCFile file in this.Files)
			{
				// Lists only files downloaded but not installed, with source and target paths for
				// the launcher to copy.
				if(file.Status.Downloaded && !file.Status.Updated)
				{
					XmlElement update = doc.CreateElement("update");
					update.SetAttribute("id",((IConfigurationObject)file).Id);
					update.SetAttribute("src",m_sTempFolder + file.Directory + file.FileName);
					update.SetAttribute("trg",file.Directory + file.FileName);
					doc.DocumentElement.AppendChild(update);
				}
			}
			string xmlString = XmlFormatter.Format(doc.DocumentElement.OuterXml);
			TextWriter writer = new StreamWriter(m_sPendingUpdatesFile);
			try{ writer.WriteLine(xmlString); }
			finally { writer.Close(); }
		}

		/// <summary>
		/// Performs the restart through the launcher application, passing through all arguments pertaining to the pending updates.
		/// Afterwards exits the process immediately.
		/// Normally this method is used automatically as part of the DownloadAndUpdate process. It becomes public to make it
		/// easier to manually call just the restart, but please notice the parameters passed are not the same you will work with normally.
		///</summary>
		///<param name="args">Command line arguments following the process name. These will be saved in the pending_updates.xml file</param>
		///<param name="nDelayMsec">Milliseconds to wait before spawning a launcher process. Useful to give time for the old program to die.</param>
		///<param name="sExtraArg">Extra command line argument to be passed to the launching process</param>
		public void Restart(string[] args, int nDelayMsec, string sExtraArg)
		{
			Location location = new Location();
			this.LogProxy.WriteDebugMessage("Restarting program through Smart Launcher",location);
			CreatePendingUpdatesFile();
			
			Process proc = new Process();
			proc.StartInfo.UseShellExecute = false;
			proc.StartInfo.FileName = AppConfig.GetString("smart_launcher","SmartLauncher.exe");
			// Argument order is executable path, delay, pending file, processed file, then the
			// original arguments quoted, then the indicator.
			proc.StartInfo.Arguments = "\"" + GetExeName() + "\" " + nDelayMsec + " " + m_sPendingUpdatesFile + " " + m_sProcessedUpdatesFile;
			for(int ii=0; ii<args.Length; ii++) proc.StartInfo.Arguments += (" \"" + args[ii] + "\"");
			proc.StartInfo.Arguments += " " + sExtraArg;		// extra argument to be passed so that the program will know its status is updated
			this.LogProxy.WriteInfoMessage(string.Format("Starting \"{0}\" with arguments: {1}",proc.StartInfo.FileName,proc.StartInfo.Arguments),location);
			proc.Start();
			
			this.LogProxy.WriteDebugMessage("Smart Launcher started. Killing the current process",location);
			// Exits immediately so the launcher can overwrite files this process holds open; code
			// after a call to Restart never runs.
			Environment.Exit(0);
		}

		protected static string GetExeName()
		{
			Assembly entry_assembly = Assembly.GetEntryAssembly();
			// GetEntryAssembly is null when called from unmanaged code, so there is no program to
			// relaunch.
			if(entry_assembly == null) throw new Exception("Entry assembly cannot be determined");
			return entry_assembly.Location;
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
			m_files = (SCFileCollection)config.GetConfigObject("files");
			m_source = (ISCSource)config.GetConfigObject("source");
			// The source must be configured; a missing "source" element throws here.
			m_source.LogProxy = m_LogProxy;
			m_sTempFolder = config.GetString("tempfolder");
			if(!m_sTempFolder.EndsWith(Path.DirectorySeparatorChar.ToString())) { m_sTempFolder += Path.DirectorySeparatorChar; }
		}
		#endregion
	}
}
