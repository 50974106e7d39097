/*
 * Wraps a FileSystemWatcher so that one file, or the files matching a filter in a directory, raise
 * a single FileChanged event carrying the watched directory, the name the watcher reports and the
 * change type. Each constructor fills m_sDir and m_sFilter and then calls SetWatcher, which builds
 * the watcher and switches it on at once. Events can therefore arrive as soon as construction
 * finishes. Enabled pauses and resumes delivery, and Dispose switches it off.
 */
using System;
using System.IO;

namespace RALLAVIO.Common
{
	using System.Timers;

	/// <summary>
	/// Summary description for FileWatcher.
	/// </summary>
	public class FileWatcher : IDisposable
	{
		protected string m_sFilter;
		protected string m_sDir;

		protected FileSystemWatcher m_watcher;

		public event FileChangedHandler FileChanged;

		public delegate void FileChangedHandler(string sDir, string sFile, WatcherChangeTypes ChangeType);

		// watch given file
		public FileWatcher(string sFilePath)
		{
			// Resolving a relative path against the current directory yields a directory to watch
			// and a bare file name to use as an exact filter.
			string sFullPath = Path.GetFullPath(sFilePath);
			m_sDir = Path.GetDirectoryName(sFullPath);
			m_sFilter = Path.GetFileName(sFullPath);

			SetWatcher(false);
		}

		// watch given directory path for given file filter, and include
		// subdirectories if required
		public FileWatcher(string sDir, string sFilter, bool bIncludeSubDirectories)
		{
			m_sDir = sDir;
			m_sFilter = sFilter;

			SetWatcher(bIncludeSubDirectories);
		}

		// watch given spec file
		public FileWatcher(string sDir, string sFileName)
		{
			m_sDir = sDir;
			m_sFilter = sFileName;

			SetWatcher(false);
		}

		protected void SetWatcher(bool bIncludeSubDirectories)
		{
			m_watcher = new FileSystemWatcher();
            m_watcher.Path = m_sDir;
			m_watcher.IncludeSubdirectories = bIncludeSubDirectories;
            m_watcher.Filter = m_sFilter;
			// Only file name and last-write changes are reported, so attribute, size or security
			// changes on their own raise nothing.
			m_watcher.NotifyFilter = 
				NotifyFilters.FileName | 
				NotifyFilters.LastWrite; 

				m_watcher.Changed  += new FileSystemEventHandler(OnChanged);
				m_watcher.Created  += new FileSystemEventHandler(OnChanged);
				m_watcher.Deleted  += new FileSystemEventHandler(OnChanged);
                m_watcher.Renamed  += new RenamedEventHandler(OnRenamed);

            m_watcher.EnableRaisingEvents = true;
		}

		public bool Enabled
		{
			get {return m_watcher.EnableRaisingEvents;}
			set {m_watcher.EnableRaisingEvents = value;}
		}

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Changed ||
				e.ChangeType == WatcherChangeTypes.Created ||
				e.ChangeType == WatcherChangeTypes.Deleted)
			{
				// Any exception thrown by a subscriber is swallowed here, so it never leaves the
				// watcher's callback.
				try{
					if (FileChanged != null)
					{
						FileChanged(m_sDir, e.Name, e.ChangeType);
					}
				}catch{};
			}
        }

		private void OnRenamed(object sender, RenamedEventArgs e)
		{
			//Specify what is done when a file is renamed.
			try{
				if (FileChanged != null)
				{
					// For a rename, e.Name is the new name and the change type is Renamed.
					FileChanged(m_sDir, e.Name, e.ChangeType);
				}
			}catch{};
		}

		public void Dispose()
		{
			this.Enabled = false;
		}
	}
}
