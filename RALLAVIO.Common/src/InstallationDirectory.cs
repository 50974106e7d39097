/*
 * Finds the directory that holds the running program's assembly and hands it out as a string, and
 * can also make it the process's current directory.
 */
using System;
using System.Reflection;
using System.IO;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Summary description for InstallationDirectory.
	/// </summary>
	public class InstallationDirectory
	{
		protected string m_sInstDir;
		public InstallationDirectory()
		{
			// GetEntryAssembly is null when no managed entry point started the process, so the
			// assembly containing this class is used instead.
			Assembly asm = Assembly.GetEntryAssembly();

			if (asm == null)
			{
				asm = Assembly.GetExecutingAssembly();

				if (asm == null)
				{
					throw new Exception("The location of the assembly cannot be determined");
				}
			}
	
			FileInfo fi = new FileInfo(asm.Location);
			m_sInstDir = fi.Directory.FullName;
		}

		public override string ToString()
		{
			return m_sInstDir;
		}

		public void SetAsCurrentDir()
		{
			Environment.CurrentDirectory = this.ToString();
		}
		
		public static implicit operator string(InstallationDirectory idir)
		{
            return idir.ToString();
        }
    }
}
