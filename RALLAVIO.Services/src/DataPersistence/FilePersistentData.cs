using System;
using System.IO;
using System.Threading;
using System.Xml;
using RALLAVIO.Configuration;
using RALLAVIO.Data;
using RALLAVIO.Common;
using RALLAVIO.Services.ResourceManagement;

namespace RALLAVIO.Services.DataPersistence
{
	public class FilePersistentData : IPersistentData, IConfigurationObject
	{
		public const string FILE_PERSISTENT_DATA_DEFINITION_FILE_NAME = "FilePersistentDataDefinitions.xml";
		public abstract class tag
		{
			public const string get_resource_owner_sql_template = "get_resource_owner_sql_template";
			public const string get_resource_owner_param_descriptor = "get_resource_owner_param_descriptor";
		}
		public const string instance_name_base = "file_persistent_data";
		protected string m_sRootDirectory;
		protected string m_sResourceTableName;
		protected IDb m_db;
		protected string m_sSessionDirectory;
		public string Session { get{return m_sSessionDirectory;} set{m_sSessionDirectory = value;} }
		protected string m_sId = string.Empty;

		protected int m_nLockDurationSec = 30;

		protected ILogProxy m_LogProxy = new ZeroLogProxy();

		public FilePersistentData()
		{
			m_db = null;
			m_sRootDirectory = null;
			m_sResourceTableName = null;
			m_sSessionDirectory = null;
		}
		public FilePersistentData( string sRootDirectory)
		{
			m_db = null;
			m_sRootDirectory = sRootDirectory;
			m_sResourceTableName = null;
			m_sSessionDirectory = null;
		}
		public FilePersistentData( string sRootDirectory, IDb db, string sResourceTable)
		{
			m_db = db;
			m_sRootDirectory = sRootDirectory;
			m_sResourceTableName = sResourceTable;
			m_sSessionDirectory = null;
		}

		public FilePersistentData( string sRootDirectory, IDb db, string sResourceTable, int nLockDurationSec)
		{
			m_db = db;
			m_sRootDirectory = sRootDirectory;
			m_sResourceTableName = sResourceTable;
			m_sSessionDirectory = null;
			m_nLockDurationSec = nLockDurationSec;
		}

		public ILogProxy LogProxy { get{ return m_LogProxy; } set { if (value == null) { m_LogProxy = new ZeroLogProxy(); return; } m_LogProxy = value; } }

		public int LockDurationSec { get{return m_nLockDurationSec;} set{m_nLockDurationSec = value;} }

		// Default-pattern retrieval
		public object GetData(string sFile, int nTimeoutSec, object def_obj)
		{
			try
			{
				// A null session directory makes Path.Combine throw here, and the default is
				// returned as for the exception the other overload throws.
				string sFullPath = Path.Combine(m_sRootDirectory, m_sSessionDirectory, sFile);
				if (File.Exists(sFullPath))
					return GetData(sFile, nTimeoutSec);
				else
					return def_obj;
			}
			catch (ResourceLockFailedException exc)
			{
				// Lock timeouts propagate; every other failure, including a missing session,
				// yields def_obj.
				throw exc;
			}
			catch (Exception)
			{
				return def_obj;
			}
		}

		// Exceptionable retrieval
		public object GetData(string sFile, int nTimeoutSec)
		{
			Location here = new Location();
			if( m_sSessionDirectory == null)
				throw new Exception( "Session was not initialized");
			string sFullPath = Path.Combine(m_sRootDirectory, m_sSessionDirectory, sFile);
			// With a database the lock is keyed by "session.file" and by a per-thread instance id,
			// so threads of one process exclude each other as separate owners.
			if( m_db != null) //acquire a lock - the resource only works with threads, since references are shared
			{
				using( ResourceLock locker = new ResourceLock( m_db, m_sResourceTableName, m_sSessionDirectory + @"." + sFile, m_nLockDurationSec, InstanceId.GetThreadInstanceId( instance_name_base)))
				{
					locker.AcquireOrThrow( nTimeoutSec);
					return FilePersistence.Load( sFullPath, null);
				}
			}
			else //try to open the file and read-lock it, if it's not locked:
			{
				DateTime start = DateTime.Now;
				// Without a database, exclusion relies on opening the file with FileShare.None and
				// retrying once a second until the timeout.
				do // tried once even with no time to wait
				{
					try
					{
						using( FileStream file = File.Open( sFullPath, System.IO.FileMode.Open, FileAccess.Read, FileShare.None))
						{
							// A file that cannot be deserialized is reported as it is; other
							// failures are retried like a sharing violation.
							return FilePersistence.Load( file);
						}
					}
					catch( System.Runtime.Serialization.SerializationException)
					{
						throw;
					}
					catch( Exception ex) //if can't open the file:
					{
						LogProxy.WriteInfoMessage( "Exception while opening file. File may be locked.\nFILE: {0}\nEXCEPTION: {1}", here, sFullPath, ex.Message);
						// Elapsed time is checked again after the failure so the last error is
						// kept as the inner exception.
						if( DateTime.Now - start >= TimeSpan.FromSeconds(nTimeoutSec))
							throw new ResourceLockFailedException( "Timeout Expired", ex);
						LogProxy.WriteInfoMessage( "Waiting", here);
						Thread.Sleep( 1000); //sleep a second
						continue;
					}
				} while( DateTime.Now - start < TimeSpan.FromSeconds( nTimeoutSec));
				throw new ResourceLockFailedException( "Timeout Expired");
			}
		}
		public void PutData(string sFile, int nTimeoutSec, object obj)
		{
			Location here = new Location();
			if( m_sSessionDirectory == null)
				throw new Exception( "Session was not initialized");
			string sFullPath = Path.Combine(m_sRootDirectory, m_sSessionDirectory); //directory
			string sFullFilePath = Path.Combine(sFullPath, sFile); //file to save the data to
			// The session directory is created before locking so the save has somewhere to write.
			if( !Directory.Exists( sFullPath))
				Directory.CreateDirectory( sFullPath);
			if( m_db != null) //acquire a lock - the resource only works with threads, since references are shared
			{
				using( ResourceLock locker = new ResourceLock( m_db, m_sResourceTableName, m_sSessionDirectory + "." + sFile, m_nLockDurationSec, InstanceId.GetThreadInstanceId( instance_name_base)))
				{ 
					locker.AcquireOrThrow( nTimeoutSec);
					FilePersistence.Save( obj, sFullFilePath);
				}
			}
			else //must try to first open the file and write-lock it, if it's not locked:
			{
				DateTime start = DateTime.Now;
				do // tried once even with no time to wait
				{
					try
					{
						// The file is truncated only once it is held, so a refused open leaves the
						// holder's data as it is.
						using( FileStream file = File.Open( sFullFilePath, System.IO.FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
						{
							file.SetLength( 0);
							FilePersistence.Save( obj, file);
							return;
						}
					}
					catch( Exception ex) //if can't open the file:
					{
						LogProxy.WriteInfoMessage( "Exception while opening file. File may be locked.\nFILE: {0}\nEXCEPTION: {1}", here, sFullFilePath, ex.Message);
						if( DateTime.Now - start >= TimeSpan.FromSeconds(nTimeoutSec))
							throw new ResourceLockFailedException( "Timeout Expired", ex);
						LogProxy.WriteInfoMessage( "Waiting", here);
						Thread.Sleep( 1000); //sleep a second
						continue;
					}
				} while( DateTime.Now - start < TimeSpan.FromSeconds( nTimeoutSec));
				throw new ResourceLockFailedException( "Timeout Expired");
			}
		}
		public void DeleteData(string sFile, int nTimeoutSec)
		{
			Location here = new Location();
			if( m_sSessionDirectory == null)
				throw new Exception( "Session was not initialized");
			string sFullPath = Path.Combine(m_sRootDirectory, m_sSessionDirectory, sFile);
			if( m_db != null) //acquire a lock - limited to the same process, but not same thread
			{
				using( ResourceLock locker = new ResourceLock( m_db, m_sResourceTableName, m_sSessionDirectory + @"." + sFile, m_nLockDurationSec, InstanceId.GetThreadInstanceId( instance_name_base)))
				{
					locker.AcquireOrThrow( nTimeoutSec);
					// A missing file is not an error; the call still succeeds once the lock is
					// held.
					if( File.Exists( sFullPath))
					{
						File.Delete( sFullPath);
					}
				}
			}
			else //try to open the file and write-lock it, if it's not locked:
			{
				DateTime start = DateTime.Now;
				do // tried once even with no time to wait
				{
					try
					{
						// No exclusive open here; only an exception from Delete triggers a retry.
						if( File.Exists( sFullPath))
						{
							File.Delete( sFullPath);
						}
						return;
					}
					catch( Exception ex) //if can't open the file:
					{
						LogProxy.WriteInfoMessage( "Exception while opening file. File may be locked.\nFILE: {0}\nEXCEPTION: {1}", here, sFullPath, ex.Message);
						if( DateTime.Now - start >= TimeSpan.FromSeconds(nTimeoutSec))
							throw new ResourceLockFailedException( "Timeout Expired", ex);
						LogProxy.WriteInfoMessage( "Waiting", here);
						Thread.Sleep( 1000); //sleep a second
						continue;
					}
				} while( DateTime.Now - start < TimeSpan.FromSeconds( nTimeoutSec));
				throw new ResourceLockFailedException( "Timeout Expired");
			}
		}

		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		public string Id 
		{ 
			get{ return m_sId; } 
			set{ m_sId = value; } 
		}
	
		public XmlElement GetConfigurationSection( IConfigurationObjectFactory config_factory)
		{
			return null; //use initialize(...) for now
		}

		public void Initialize(XmlElement configuration_section)
		{
			XmlConfig config = new XmlConfig(configuration_section);
			// Id is read from the id attribute of the parent of the configuration section, empty
			// when absent.
			m_sId = config.GetString("parent::*/@id", String.Empty);
			m_sRootDirectory = config.GetString("root_directory");
			string sDatabaseId = config.GetString("resource_lock_database_id", null);
			// Database locking is configured only when a database id is given; otherwise the
			// file-sharing fallback is used.
			if( sDatabaseId != null)
			{
				m_db = DbFactory.CreateDatabase( config, String.Format("//databases/database_descriptor[@id='{0}']", sDatabaseId));
				m_sResourceTableName = config.GetString("resource_table", null);
				m_nLockDurationSec = config.GetInt( "lock_duration_sec", 30);
			}
			// Session may be left null, in which case every data call throws until Session is set.
			m_sSessionDirectory = config.GetString("session", null);
		}
	}
}
