/*
 * Appends LogEntry objects to a binary file through FilePersistence.Save and rolls the file over
 * when it reaches a size limit. The constructors and Initialize build the full path from a
 * directory, a base name and an extension with a leading dot. The base name is also passed to
 * CreateMutex, and that mutex guards each write. A write waits on the mutex and opens the stream
 * if it is closed. When the file length has reached m_nMaxSize, it closes the file, moves it to a
 * timestamped name, creates an empty file and reopens it. Release and Dispose only close the
 * stream.
 */
using System;
using System.IO;
using System.Xml;
using RALLAVIO.Configuration;
using RALLAVIO.Common;

namespace RALLAVIO.Logging
{
	/// <summary>
	/// Summary description for BinaryFileLogTarget.
	/// </summary>
	public class BinaryFileLogTarget : LogTargetBase, ILogTarget, IDisposable
	{
		protected string m_sLogDir;

		protected string m_sLogFileNameBase;

		protected string m_sFileExt;

		/// <summary>
		/// Full path made of directory, base name and extension; it is recomputed only at the end
		/// of a constructor or Initialize, so changes to the parts take effect there.
		/// </summary>
		protected string m_sLogFileName;

		/// <summary>
		/// Stream to the current file, or null when closed; Open builds it only while null and
		/// Close resets it to null.
		/// </summary>
		protected FileStream m_fstr = null;

		protected string m_sId = null;

		/// <summary>
		/// Rollover threshold in bytes; the length is checked before a write, so one entry can
		/// carry the file past this size.
		/// </summary>
		protected int m_nMaxSize = (512 * 1024); // 512 Kb

		/// <summary>
		/// Holds the message of the last exception caught in WriteToLog.
		/// </summary>
		protected string m_sErrorMsg = string.Empty;

		public BinaryFileLogTarget()
		{
			// Base name comes from the web application or entry executable name, and the directory
			// from its install location; see GetExeName and GetInstallationDir.
			m_sLogFileNameBase = GetExeName();

			CreateMutex(m_sLogFileNameBase);

			m_sLogDir = GetInstallationDir();

			m_sFileExt = ".blog";

			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public BinaryFileLogTarget(string sLogDir)
		{
			m_sLogFileNameBase = GetExeName();

			CreateMutex(m_sLogFileNameBase);

			m_sLogDir = sLogDir;

			m_sFileExt = ".blog";

			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public BinaryFileLogTarget(string sLogDir, string sLogFileNameBase)
		{
			m_sLogFileNameBase = sLogFileNameBase;

			CreateMutex(m_sLogFileNameBase);

			m_sLogDir = sLogDir;

			m_sFileExt = ".blog";

			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public BinaryFileLogTarget(string sLogDir, string sLogFileNameBase, string sExtension)
		{
			m_sLogFileNameBase = sLogFileNameBase;

			CreateMutex(m_sLogFileNameBase);

			m_sLogDir = sLogDir;

			// A missing leading dot is added, so "blog" and ".blog" both give ".blog".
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

		public BinaryFileLogTarget(string sLogDir, string sLogFileNameBase, string sExtension, int nMaxSize)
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

			// The id is the id attribute of the element that contains the properties element.
			m_sId = config.GetString("parent::*/@id");

			// Each setting falls back to the value the constructor set when it is absent.
			m_sLogDir = config.GetString("log_directory", m_sLogDir);

			// Under ASP.NET the directory goes through MapPath to turn a virtual path into a
			// physical one; this runs whether or not log_directory was configured.
			if (System.Web.HttpContext.Current != null)
			{
				m_sLogDir = System.Web.HttpContext.Current.Server.MapPath(m_sLogDir);
			}

			m_sLogFileNameBase = config.GetString("log_file_name_base", m_sLogFileNameBase);

			string l_ext = config.GetString("log_file_extension", m_sFileExt);

			// An empty extension keeps the previous one rather than leaving the file without an
			// extension.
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

			m_sLogFileName = Path.Combine(m_sLogDir, m_sLogFileNameBase + m_sFileExt);
		}

		public string Id
		{
			get { return m_sId; }
			set { m_sId = value; }
		}

		#endregion

		#region ILogTarget Members

		/// <summary>
		/// Entries are serialized by FilePersistence rather than formatted as text, so this returns
		/// null and assignments are ignored.
		/// </summary>
		public ILogFormatter Formatter
		{
			get { return null; }
			set { }
		}

		public void Write(LogEntry le)
		{
			WriteToLog(le);
		}

		/// <summary>
		/// Does nothing while a stream is open; the inner Close has nothing to close because m_fstr
		/// is already null at that point.
		/// </summary>
		protected void Open()
		{
			if (m_fstr == null)
			{
				Close();

				// If log file does not exist, create it
				if (!File.Exists(m_sLogFileName))
				{
					CreateNew();
				}

				// FileShare.ReadWrite lets other handles read and write the file while this stream
				// holds it.
				m_fstr = new FileStream(m_sLogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

				m_fstr.Seek(0, SeekOrigin.End);
			}
		}

		protected void Close()
		{
			if (m_fstr != null)
			{
				m_fstr.Close();
				m_fstr = null;
			}
		}

		/// <summary>
		/// Under the mutex: open, roll over if the size limit is reached, save the entry, then
		/// flush.
		/// </summary>
		protected void WriteToLog(LogEntry le)
		{
			WaitForMutex();

			try
			{
				// Open log file for appending
				Open();

				// check max log size
				if (m_fstr.Length >= m_nMaxSize)
				{
					// Rollover example: with the 512 KB default, a file of 524288 bytes or more is
					// moved aside before the entry is written to a fresh empty file.
					Close();
					Rename();
					CreateNew();
					Open();
				}
		
				if (m_fstr != null)
				{
					// Flushing before the mutex is released puts the entry in the file before the
					// next writer reads the length.
					FilePersistence.Save(le, m_fstr);
					m_fstr.Flush();
				}
			}
			catch(System.Exception ex)
			{
				// ignore any exception now, 
				// maybe store the string for future use
				
				Close();
				// Errors are swallowed; closing the stream makes the next write reopen the file,
				// and only the message is kept.
				m_sErrorMsg = ex.Message;
			}
			m_Access.ReleaseMutex();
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

		/// <summary>
		/// Moves the file to dir/base_(year-month-day_hour.minute.second)ext; numbers are not
		/// zero-padded, so month 3 appears as 3. File.Move throws if that name exists, and
		/// WriteToLog catches it.
		/// </summary>
		protected void Rename()
		{
			Close();
			DateTime dt = DateTime.Now;

			string sTime = string.Format(
				"{0}{9}{1}_({2}-{3}-{4}_{5}.{6}.{7}){8}",
				m_sLogDir, m_sLogFileNameBase, dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, m_sFileExt, Path.DirectorySeparatorChar);

			System.IO.File.Move(m_sLogFileName, sTime);			
		}

		/// <summary>
		/// Creates the file, or truncates it to zero length, closes the handle at once and sets its
		/// creation time.
		/// </summary>
		protected void CreateNew()
		{
			FileStream fs = System.IO.File.Create(m_sLogFileName);

			if (fs != null)
			{
				// Close
				fs.Close();
			}

			System.IO.File.SetCreationTime(m_sLogFileName, DateTime.Now);
		}

		/// <summary>
		/// Under ASP.NET this is the physical application path minus its last character, the
		/// trailing separator. Otherwise it is the entry assembly's directory, or "." without an
		/// entry assembly.
		/// </summary>
		protected string GetInstallationDir()
		{
			if (System.Web.HttpContext.Current != null)
			{
				string l_dir = System.Web.HttpContext.Current.Request.PhysicalApplicationPath;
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

			// Keeps everything before the last separator, e.g. dir/app.exe gives dir.
			sDir = sDir.Substring(0, nIndex);

			return sDir;
		}

		/// <summary>
		/// Under ASP.NET this is the application virtual path without its leading slash, e.g. /shop
		/// gives shop. Otherwise it is the entry assembly's file name with a case-insensitive .exe
		/// suffix dropped, e.g. Tool.EXE gives Tool, or Undefined without an entry assembly.
		/// </summary>
		protected string GetExeName()
		{
			if (System.Web.HttpContext.Current != null)
			{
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
				return sExe.Substring(0, sExe.Length - 4);
			}
			else
			{
				return sExe;
			}
		}

		#region IConfigurationObject Members

		/// <summary>
		/// No configuration view or section is offered; both methods return null.
		/// </summary>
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
