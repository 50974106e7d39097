using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Xml;
using RALLAVIO.Configuration;
using RALLAVIO.Common;

namespace RALLAVIO.Logging {
	/// <summary>
	/// log target class
	/// </summary>
	public class SafeTextFileLogTarget : LogTargetBase, ILogTarget, IConfigurationObject, IDisposable
	{
		//
		// constructors
		//
		public SafeTextFileLogTarget()
		{
			m_sLogFileNameBase = GetExeName();
			// The mutex is named after the base name, so processes writing the same base file name
			// share one lock. A later change to the base name in Initialize does not rename the
			// mutex.
			CreateMutex(m_sLogFileNameBase);
			m_sLogDir = GetInstallationDir();
			m_sFileExt = ".log";
			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public SafeTextFileLogTarget(string sLogDir)
		{
			m_sLogFileNameBase = GetExeName();
			CreateMutex(m_sLogFileNameBase);
			m_sLogDir = sLogDir;
			m_sFileExt = ".log";
			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public SafeTextFileLogTarget(string sLogDir, string sLogFileNameBase)
		{
			m_sLogFileNameBase = sLogFileNameBase;
			CreateMutex(m_sLogFileNameBase);
			m_sLogDir = sLogDir;
			m_sFileExt = ".log";
			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public SafeTextFileLogTarget(string sLogDir, string sLogFileNameBase, string sExtension)
		{
			m_sLogFileNameBase = sLogFileNameBase;
			CreateMutex(m_sLogFileNameBase);
			m_sLogDir = sLogDir;
			// The extension is normalised so the name always has exactly one leading dot: "txt"
			// and ".txt" both give ".txt".
			if (!sExtension.StartsWith("."))
			{
				m_sFileExt = "." + sExtension;
			}
			else
			{
				m_sFileExt = sExtension;
			}
			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public SafeTextFileLogTarget(string sLogDir, string sLogFileNameBase, string sExtension, int nMaxSize)
		{
			m_sLogFileNameBase = sLogFileNameBase;
			CreateMutex(m_sLogFileNameBase);
			m_sLogDir = sLogDir;
			if (!sExtension.StartsWith("."))
			{
				m_sFileExt = "." + sExtension;
			}
			else
			{
				m_sFileExt = sExtension;
			}
			m_nMaxSize = nMaxSize;
			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		//
		// methods
		//

		//
		// releases the target (not used by this target)
		//
		public void Release()
		{
			// do nothing - not used by this target
		}

		//
		// initializes the log target object with configuration properties
		//
		public void Initialize(XmlElement config_props_elem)
		{
			XmlConfig xml_config = new XmlConfig(config_props_elem);

			m_sName = xml_config.GetString("parent::*/@id");
			string sFormatterXpath = xml_config.GetString("formatter_ref/@xpath");
			// The formatter must be set here or through the Formatter property. Write calls it
			// without a null check.
			m_formatter = (ILogFormatter)xml_config.GetConfigObject(sFormatterXpath);
			m_sLogDir = xml_config.GetString("log_directory", m_sLogDir);
			if (System.Web.HttpContext.Current != null && xml_config.GetString("log_directory", null) != null) // running inside a web application
			{
				// In a web application a configured log_directory is treated as a virtual path and
				// mapped to a physical one; the default install directory is already physical.
				m_sLogDir = System.Web.HttpContext.Current.Server.MapPath(m_sLogDir);
			}

			m_sLogFileNameBase = xml_config.GetString("log_file_name_base", m_sLogFileNameBase);

			string sExt = xml_config.GetString("log_file_extension", m_sFileExt);
			// An empty configured extension keeps the current one, so log files never lose their
			// extension.
			if (sExt != string.Empty)
			{
				if (sExt.StartsWith("."))
				{
					m_sFileExt = sExt;
				}
				else
				{
					m_sFileExt = "." + sExt;
				}
			}
			m_nMaxSize = xml_config.GetInt("log_file_max_size", m_nMaxSize);
			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		//
		// sets/returns the target object's ID
		//
		public string Id
		{
			get
			{
				return m_sName;
			}
			set
			{
				m_sName = value;
			}
		}

		//
		// sets/returns the target object's log formatter
		//
		public ILogFormatter Formatter
		{
			get
			{
				return m_formatter;
			}
			set
			{
				m_formatter = value;
			}
		}

		//
		// logs the log entry
		//
		public void Write(LogEntry le)
		{
			string sLogRec = m_formatter.Format(le);
			WriteToLog(sLogRec);
		}

		//
		// writes a log message to the file
		//
		protected void WriteToLog(string sLogMsg)
		{
			WaitForMutex();
			try
			{
				if (File.Exists(m_sLogFileName))
				{
					FileInfo fi = new FileInfo(m_sLogFileName);
					// Rotation happens before appending once the file reaches the limit, so a file
					// can exceed m_nMaxSize by one record. The default limit is 200 * 1024 =
					// 204800 bytes.
					if (fi.Length >= m_nMaxSize)
					{
						// After the move no file exists. AppendText then creates a fresh one
						// without calling CreateNew.
						BackUpFile();
					}
				}
				else
				{
					CreateNew();
				}


				using (TextWriter tw = File.AppendText(m_sLogFileName))
				{
					tw.Write(sLogMsg);
				}
			}
			catch (Exception err)
			{
				// Write errors are swallowed so logging never throws to the caller. The mutex is
				// released on both paths.
				m_sErrorMsg = err.Message;
			}
			m_Access.ReleaseMutex();
		}

		//
		// saves the current log file under a time-stamped name
		//
		protected void BackUpFile()
		{
			DateTime now = DateTime.Now;
			// Example backup name: "C:\logs\App_(2024-1-5_9.3.7).log". Fields are not zero-padded,
			// and two rotations in the same second give the same name, which makes File.Move fail.
			string sBackupName = string.Format("{0}{9}{1}_({2}-{3}-{4}_{5}.{6}.{7}){8}", 
				m_sLogDir, 
				m_sLogFileNameBase,
				now.Year,
				now.Month,
				now.Day,
				now.Hour,
				now.Minute,
				now.Second,
				m_sFileExt,
				Path.DirectorySeparatorChar);
			File.Move(m_sLogFileName, sBackupName);
		}

		//
		// creates new log file
		//
		protected void CreateNew()
		{
			using (File.Create(m_sLogFileName))
			{}
			// The creation time is set explicitly because Windows can reuse the old timestamp for
			// a file recreated under a just-moved name.
			File.SetCreationTime(m_sLogFileName, DateTime.Now);
		}

		/// <summary>
		/// returns .exe name
		/// </summary>
		/// <returns></returns>
		protected string GetExeName()
		{
			if (System.Web.HttpContext.Current != null) // running inside a web application
			{
				string sExeName = System.Web.HttpContext.Current.Request.ApplicationPath.Substring(1);
				return sExeName;
			}
			Assembly asm = Assembly.GetEntryAssembly();
            if (asm == null)
            {
                return "Undefined";
            }
			string sName = asm.Location;
			int nPos = sName.LastIndexOf(Path.DirectorySeparatorChar);
			sName = sName.Substring(nPos+1);
			if (sName.ToLower().EndsWith(".exe"))
			{
				return sName.Substring(0, sName.Length - 4);
			}
			else
			{
				return sName;
			}
		}

		//
		// returns physical path to the current installation directory
		//
		protected string GetInstallationDir()
		{
			if (System.Web.HttpContext.Current != null) // running inside a web application
			{
				string sInsDir = System.Web.HttpContext.Current.Request.PhysicalApplicationPath;
				// Drops the trailing separator before the file name is joined to it.
				sInsDir = sInsDir.Substring(0, sInsDir.Length-1);
				return sInsDir;
			}
			Assembly asm = Assembly.GetEntryAssembly();
			if (asm == null)
			{
				// With no entry assembly the log goes to the working directory.
				return ".";
			}
			string sInstDir = asm.Location;
			int nPos = sInstDir.LastIndexOf(Path.DirectorySeparatorChar);
			sInstDir = sInstDir.Substring(0, nPos);
			return sInstDir;
		}

		//
		//  returns this target's View object.
		//  Views don't apply to log targets
		//
		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		//
		//	returns DOM element containing target object's state
		//  this method is not supported for logging targets
		//
		public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
		{
			return null;
		}

		//
		// disposes the target (nothing to release for this target)
		//
		public void Dispose()
		{
		}

		//
		// data members
		//
		protected string m_sLogDir;
		protected string m_sLogFileNameBase;
		protected string m_sFileExt;
		protected string m_sLogFileName;
		protected ILogFormatter m_formatter;

		protected string m_sName;
		protected int m_nMaxSize = 200 * 1024;
		protected string m_sErrorMsg = string.Empty;

	}

}
