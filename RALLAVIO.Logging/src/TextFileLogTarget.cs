using System;
using System.IO;
using System.Xml;
using RALLAVIO.Configuration;

namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for TextFileLogTarget.
	/// </summary>
	public class TextFileLogTarget : LogTargetBase, ILogTarget, IDisposable
	{
		protected string m_sLogDir;

		protected string m_sLogFileNameBase;

		protected string m_sFileExt;

		protected string m_sLogFileName;

		protected ILogFormatter m_formatter;

		protected TextWriter m_tw = null;

		protected FileStream m_fstr = null;

		protected string m_sName = null;

		/// <summary>
		/// Size threshold in bytes for rolling over; 200 * 1024 = 204800.
		/// </summary>
		protected int m_nMaxSize = (200 * 1024); // 200 Kb

		protected string m_sErrorMsg = string.Empty;

		public TextFileLogTarget()
		{
			m_sLogFileNameBase = GetExeName();

			// The mutex is named after the file base name, so targets writing the same file name
			// serialize writes, even across instances.
			CreateMutex(m_sLogFileNameBase);

			m_sLogDir = GetInstallationDir();

			m_sFileExt = ".log";

			// Example: directory C:\App and base MyApp give C:\App\MyApp.log.
			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public TextFileLogTarget(string sLogDir)
		{
			m_sLogFileNameBase = GetExeName();

			CreateMutex(m_sLogFileNameBase);

			m_sLogDir = sLogDir;

			m_sFileExt = ".log";

			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public TextFileLogTarget(string sLogDir, string sLogFileNameBase)
		{
			m_sLogFileNameBase = sLogFileNameBase;

			CreateMutex(m_sLogFileNameBase);

			m_sLogDir = sLogDir;

			m_sFileExt = ".log";

			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public TextFileLogTarget(string sLogDir, string sLogFileNameBase, string sExtension)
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

			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public TextFileLogTarget(string sLogDir, string sLogFileNameBase, string sExtension, int nMaxSize)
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

		#region IConfigurationObject Members

		public void Initialize(XmlElement config_props_elem)
		{
			XmlConfig config = new XmlConfig(config_props_elem);

			m_sName = config.GetString("parent::*/@id");

			string sFormatterId = config.GetString("formatter_ref/@xpath");

			m_formatter = (ILogFormatter)config.GetConfigObject(sFormatterId);

			m_sLogDir = config.GetString("log_directory", m_sLogDir);

			// Under ASP.NET a configured directory is treated as a virtual path and mapped to a
			// physical one; the default install directory is already physical.
			if (System.Web.HttpContext.Current != null && config.GetString("log_directory", null) != null)
			{
				m_sLogDir = System.Web.HttpContext.Current.Server.MapPath(m_sLogDir);
			}

			m_sLogFileNameBase = config.GetString("log_file_name_base", m_sLogFileNameBase);

			// An empty extension setting keeps the previous extension instead of producing a name
			// without one.
			string l_ext = config.GetString("log_file_extension", m_sFileExt);

			if (l_ext != string.Empty)
			{
				if (l_ext.StartsWith("."))
				{
					m_sFileExt = l_ext;
				}
				else
				{
					m_sFileExt = "." + l_ext;
				}
			}

			m_nMaxSize = config.GetInt("log_file_max_size", m_nMaxSize);

			// The full name is rebuilt last because directory, base and extension may all have
			// changed above.
			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public string Id
		{
			get { return m_sName; }
			set { m_sName = value; }
		}

		#endregion

		#region ILogTarget Members

		public ILogFormatter Formatter
		{
			get { return m_formatter; }
			set { m_formatter = value; }
		}

		public void Write(LogEntry le)
		{
			string sLog = m_formatter.Format(le);

			WriteToLog(sLog);
		}

		protected void Open()
		{
			// Here we assert that if a stream to log file is opened
			// then a stream writer to the same log file is opened as well
			// otherwise a stream = null, writer = null
			if (m_fstr == null || m_tw == null)
			{
				Close();

				// If log file does not exist, create it
				if (!File.Exists(m_sLogFileName))
				{
					CreateNew();
				}

				// FileShare.ReadWrite lets other processes read or append to the log while it is
				// held open.
				m_fstr = new FileStream(m_sLogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

				m_fstr.Seek(0, SeekOrigin.End);

				m_tw = new StreamWriter(m_fstr);
			}
		}

		protected void Close()
		{
			if (m_tw != null)
			{
				m_tw.Close();
				m_tw = null;
			}
			if (m_fstr != null)
			{
				m_fstr.Close();
				m_fstr = null;
			}
		}

		protected void WriteToLog(string sLogMsg)
		{
			// NOTE: acquire a mutex here to guarantee access
			// to the file on the current level.
			WaitForMutex();

			try
			{
				// Open log file for appending
				Open();

				// check max log size
				if (m_fstr != null && m_fstr.Length >= m_nMaxSize)
				{
					Close();
					Rename();
					CreateNew();
					Open();
				}
				
				if (m_tw != null)
				{
					// Append new data at the end of the file and flush it; another target on the
					// same file may have written since, so the end is looked up on every write.
					// To actually close the file everytime use Close();
					m_fstr.Seek(0, SeekOrigin.End);
					m_tw.Write(sLogMsg);
					// Flush after each entry so the text is on disk even though the stream stays
					// open.
					m_tw.Flush();
				}
			}
			catch(System.Exception ex)
			{
				// ignore any exception now, 
				// maybe store the string for future use
				
				Close();
				m_sErrorMsg = ex.Message;
			}
			finally
			{
				// Released even when Close in the catch throws.
				m_Access.ReleaseMutex();
			}
		}

		public void Release()
		{
			// Close log file
			Close();
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Close();
		}

		#endregion

		protected void Rename()
		{
			Close();
			DateTime dt = DateTime.Now;

			// Example: base MyApp at 2024-3-7 9:05:02 becomes MyApp_(2024-3-7_9.5.2).log; fields
			// are not zero-padded, and two rolls in the same second collide and make Move throw.
			string sTime = string.Format(
				"{0}{9}{1}_({2}-{3}-{4}_{5}.{6}.{7}){8}",
				m_sLogDir, m_sLogFileNameBase, dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, m_sFileExt, Path.DirectorySeparatorChar);

			System.IO.File.Move(m_sLogFileName, sTime);			
		}

		protected void CreateNew()
		{
			FileStream fs = System.IO.File.Create(m_sLogFileName);

			if (fs != null)
			{
				// Close
				fs.Close();
			}

			// Set explicitly so the new file's creation time is now rather than one the file
			// system may carry over from a recently deleted file of the same name.
			System.IO.File.SetCreationTime(m_sLogFileName, DateTime.Now);
		}

		protected string GetInstallationDir()
		{
			if (System.Web.HttpContext.Current != null)
			{
				string l_dir = System.Web.HttpContext.Current.Request.PhysicalApplicationPath;
				// Drops the trailing separator of the physical path.
				l_dir = l_dir.Substring(0, l_dir.Length - 1);
				return l_dir;
			}

			System.Reflection.Assembly l_entry = System.Reflection.Assembly.GetEntryAssembly();
			if (l_entry == null)
			{
				return ".";
			}

			string sDir = l_entry.Location;

			int nIndex = sDir.LastIndexOf(Path.DirectorySeparatorChar);

			sDir = sDir.Substring(0, nIndex);

			return sDir;
		}

		protected string GetExeName()
		{
			if (System.Web.HttpContext.Current != null)
			{
				// Strips the leading slash from the application path; a root application yields an
				// empty name.
				string l_exe = System.Web.HttpContext.Current.Request.ApplicationPath.Substring(1);
				return l_exe;
			}

			System.Reflection.Assembly l_entry = System.Reflection.Assembly.GetEntryAssembly();
			if (l_entry == null)
			{
				return "Undefined";
			}

			string sExe = l_entry.Location;

			int nIndex = sExe.LastIndexOf(Path.DirectorySeparatorChar);

			sExe = sExe.Substring(nIndex + 1);

			if (sExe.ToLower().EndsWith(".exe"))
			{
				// Removes the 4 characters of ".exe".
				return sExe.Substring(0, sExe.Length - 4);
			}
			else
			{
				return sExe;
			}
		}

		#region IConfigurationObject Members

		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
		{
			return null;
		}

		#endregion
	}
}
