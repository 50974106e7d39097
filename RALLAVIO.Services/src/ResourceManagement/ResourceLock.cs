/*
 * Implements a named lock held as a row in a database table, where the row for a resource id
 * records its owner and an expiration time. A ResourceLock makes sure the row exists when it is
 * built. Acquire claims the row with an update that succeeds only when the row is free, already
 * owned by this instance id, or expired, and Release or Dispose clears the owner. Owner ids come
 * from InstanceId, which by default combines process name, process id and thread id. SQL text and
 * parameter descriptors can be overridden per database ResourceVersion through the definitions
 * file.
 */
namespace RALLAVIO.Services.ResourceManagement
{
	using System;
	using System.Data;
	using RALLAVIO.Common;
	using RALLAVIO.Data;
	using RALLAVIO.Configuration;

	/// <summary>
	/// Thrown by AcquireOrThrow when the timeout passes without the lock; DbPersistentData passes
	/// it on rather than swallowing it.
	/// </summary>
	public class ResourceLockFailedException : Exception
	{
		public ResourceLockFailedException(string sMessage) : base(sMessage)
		{
		}

		public ResourceLockFailedException(string sMessage, Exception innerException) : base(sMessage, innerException)
		{
		}
	}

	public class ResourceLock : IDisposable
	{
		/// <summary>
		/// Name of the definitions file that every lock query looks up its overrides in.
		/// </summary>
		public const string RESOURCE_LOCK_DEFINITION_FILE_NAME = "ResourceLockDefinitions.xml";

		public abstract class tag
		{
			public const string check_resource_sql_template = "check_resource_sql_template";
			public const string check_resource_param_descriptor = "check_resource_param_descriptor";
			public const string create_resource_sql_template = "create_resource_sql_template";
			public const string create_resource_param_descriptor = "create_resource_param_descriptor";
			public const string delete_resource_sql_template = "delete_resource_sql_template";
			public const string delete_resource_param_descriptor = "delete_resource_param_descriptor";
			public const string lock_resource_sql_template = "lock_resource_sql_template";
			public const string lock_resource_param_descriptor = "lock_resource_param_descriptor";
			public const string unlock_resource_sql_template = "unlock_resource_sql_template";
			public const string unlock_resource_param_descriptor = "unlock_resource_param_descriptor";
			public const string get_resource_owner_sql_template = "get_resource_owner_sql_template";
			public const string get_resource_owner_param_descriptor = "get_resource_owner_param_descriptor";
		}

		protected string m_sResourceTable;
		protected string m_sResourceId;
		/// <summary>
		/// Owner id written into OWNER_ID; two ResourceLock objects with the same id count as the
		/// same owner.
		/// </summary>
		protected string m_sInstanceId;
		/// <summary>
		/// True only between a successful Acquire and the next Release; it stops a second lock
		/// attempt and an unlock without holding the lock.
		/// </summary>
		protected bool m_bLocked;
		/// <summary>
		/// Seconds a held lock stays valid; every constructor replaces this initial value.
		/// </summary>
		protected int m_nLockExpirationIntervalSec = 5 * 60; // in sec
		protected IDb m_db;
		protected ILogProxy m_LogProxy = new ZeroLogProxy();

		#region Constructors


		public ResourceLock(IDb db, string sResourceTable, string sResourceId, int nLockExpirationIntervalSec)
		{
			m_sResourceTable = sResourceTable;
			m_db = db;
			m_sResourceId = sResourceId;
			// Converted through InstanceId's implicit string operator, which gives process name,
			// process id and thread id, such as "myapp_4120_7".
			m_sInstanceId = new InstanceId();
			m_nLockExpirationIntervalSec = nLockExpirationIntervalSec;
			// Construction touches the database: the resource row is inserted when missing, so a
			// constructor can throw if that insert fails.
			CreateIfDoesNotExist();
		}

		public ResourceLock(IDb db, string sResourceTable, string sResourceId, 
			int nLockExpirationIntervalSec, string sInstanceId)
		{
			m_sResourceTable = sResourceTable;
			m_db = db;
			m_sResourceId = sResourceId;
			m_sInstanceId = sInstanceId;
			m_nLockExpirationIntervalSec = nLockExpirationIntervalSec;
			CreateIfDoesNotExist();
		}

		public ResourceLock(IDb db, string sResourceTable, string sResourceId, 
			int nLockExpirationIntervalSec, ILogProxy log_proxy)
		{
			m_sResourceTable = sResourceTable;
			m_db = db;
			m_sResourceId = sResourceId;
			m_sInstanceId = new InstanceId();
			m_nLockExpirationIntervalSec = nLockExpirationIntervalSec;
			// Set through the property, so a null log_proxy throws ArgumentException here.
			LogProxy = log_proxy;
			CreateIfDoesNotExist();
		}

		public ResourceLock(IDb db, string sResourceTable, string sResourceId, 
			int nLockExpirationIntervalSec, ILogProxy log_proxy, string sInstanceId)
		{
			m_sResourceTable = sResourceTable;
			m_db = db;
			m_sResourceId = sResourceId;
			m_sInstanceId = sInstanceId;
			m_nLockExpirationIntervalSec = nLockExpirationIntervalSec;
			LogProxy = log_proxy;
			CreateIfDoesNotExist();
		}

		#endregion Constructors

		#region Public methods

		public ILogProxy LogProxy
		{
			get
			{
				return m_LogProxy;
			}
			set
			{
				if(value == null) throw new ArgumentException("LogProxy cannot be set to null. Use ZeroLogProxy if logging is not needed");
				m_LogProxy = value;
			}
		}
		/// <summary>
		/// Skips the database when this object already holds the lock, since the row then surely
		/// exists; otherwise it inserts the row only when Exists finds none.
		/// </summary>
		public void CreateIfDoesNotExist()
		{
			if(! m_bLocked)
				if(! Exists())
					CreateResource();
		}

		/// <summary>
		/// Removes the row only when it is unowned, owned by this instance id, or expired; a row
		/// that another owner currently holds is left in place.
		/// </summary>
		public void DeleteIfExistsAndOwned()
		{
			DeleteResource();
		}

		public void AcquireOrThrow(int nTimeoutSec)
		{
			if(! Acquire(nTimeoutSec))
				throw new ResourceLockFailedException("Acquiring Lock failed");
		}

		public bool Acquire(int nTimeoutSec)
		{
			if(! m_bLocked)
			{
				// A zero or negative timeout gives an expiration no later than now, so only the
				// single attempt below is made.
				DateTime expiration_time = DateTime.Now + TimeSpan.FromSeconds(nTimeoutSec);
				m_bLocked = LockResource(); // try it once
				int wait_for_millisec = 1000; // we will start with this

				int iter_counter = 10;

				// The loop ends on success or once the deadline passes, and every sleep is
				// followed by one more attempt.
				while(DateTime.Now < expiration_time && ! m_bLocked)
				{
					LogProxy.WriteDebugMessage(String.Format("Resource {0} is unavailable, waiting for {1} milliseconds", m_sResourceId, wait_for_millisec), new Location(Location.Here));
					// The wait never runs past the expiration time.
					System.Threading.Thread.Sleep(Math.Max(0, Math.Min(wait_for_millisec, (int)(expiration_time - DateTime.Now).TotalMilliseconds)));
					m_bLocked = LockResource();
					// The first wait is 1 s, the next 10 s, then 9 s and down to 1 s, after which
					// iter_counter is at or below 0 and every wait stays 1 s; each wait is cut to
					// the time left. With a 5 s timeout: try, sleep 1 s, try, sleep about 4 s,
					// try, stop.
					if(iter_counter > 0)
					{
						wait_for_millisec = iter_counter * 1000;
					}

					iter_counter-- ;


				}
			}
			// Also returns true when the lock was already held on entry, without any database
			// call.
			return m_bLocked;
		}

		public void Release()
		{
			if(m_bLocked)
			{
				// No row is updated when the lock expired and another owner took it; this instance
				// holds the lock no longer either way.
				UnLockResource();
				m_bLocked = false;
			}
		}

		/// <summary>
		/// Lets callers use a using block so that the lock is released even when the guarded code
		/// throws.
		/// </summary>
		public void Dispose()
		{
			Release();
		}
		#endregion Public methods

		#region Protected methods

		#region Helper methods
		protected bool Exists()
		{
			LogProxy.WriteInfoMessage(String.Format("Checking whether resource exists: {0}", m_sResourceId), new Location(Location.Here));

			// Counts rows with this id; any count above zero means the resource exists.
			string sSql = "SELECT COUNT(*) FROM " + m_sResourceTable +" WHERE RESOURCE_ID={0} ";
			string pdNames = "<param_descriptors>" +
				"<param_descriptor name=\"RESOURCE_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
				"</param_descriptors>";

			RALLAVIO.Configuration.XmlDefinitions xmldefs = new RALLAVIO.Configuration.XmlDefinitions(ResourceLock.RESOURCE_LOCK_DEFINITION_FILE_NAME, false, m_db.ResourceVersion);
			xmldefs.LogProxy = LogProxy;

			sSql = xmldefs["check_resource_sql_template", m_db.ResourceVersion, sSql];
			pdNames = xmldefs["check_resource_param_descriptor", m_db.ResourceVersion, pdNames];
			IDbCommand cmd = m_db.CreateQueryCommand(sSql, pdNames, m_sResourceId);

			object obj = m_db.ExecuteScalar(cmd);
			// Convert.ToInt32 accepts whichever numeric type the provider returns for COUNT.
			int nCount = System.Convert.ToInt32(obj);
			if(nCount > 0)
			{
				return true;
			}
			return false;
		} 

		protected void CreateResource()
		{
			LogProxy.WriteInfoMessage(String.Format("Creating resource: {0}", m_sResourceId), new Location(Location.Here));

			string sSql = "INSERT INTO " + m_sResourceTable + 
				" (RESOURCE_ID, LAST_ACCESS_TIME)" + 
				" VALUES({0}, " + m_db.CurrentDateFunction + " ) ";
			string pdNames = "<param_descriptors>" +
				"<param_descriptor name=\"RESOURCE_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
				"</param_descriptors>";

			RALLAVIO.Configuration.XmlDefinitions xmldefs = new RALLAVIO.Configuration.XmlDefinitions(ResourceLock.RESOURCE_LOCK_DEFINITION_FILE_NAME, false, m_db.ResourceVersion);
			xmldefs.LogProxy = LogProxy;

			sSql = xmldefs["create_resource_sql_template", m_db.ResourceVersion, sSql];
			pdNames = xmldefs["create_resource_param_descriptor", m_db.ResourceVersion, pdNames];
			IDbCommand cmd = m_db.CreateQueryCommand(sSql, pdNames, m_sResourceId);
			int ret = m_db.ExecuteNonQuery(cmd);
			// Any affected-row count other than one throws, and since constructors call this
			// through CreateIfDoesNotExist, construction then fails.
			if(ret != 1)
			{
				throw new Exception("Resource "+m_sResourceId+"was not created");
			}
		}

		protected void DeleteResource()
		{
			LogProxy.WriteInfoMessage(String.Format("Deleting resource: {0}", m_sResourceId), new Location(Location.Here));

			string sSql = "DELETE FROM " + m_sResourceTable + 
				" WHERE (OWNER_ID IS NULL OR OWNER_ID={0} OR EXPIRATION_TIME < " + m_db.CurrentDateFunction + " ) AND RESOURCE_ID={1}";
			string pdNames = "<param_descriptors>" +
				"<param_descriptor name=\"OWNER_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
				"<param_descriptor name=\"RESOURCE_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
				"</param_descriptors>";

			RALLAVIO.Configuration.XmlDefinitions xmldefs = new RALLAVIO.Configuration.XmlDefinitions(ResourceLock.RESOURCE_LOCK_DEFINITION_FILE_NAME, false, m_db.ResourceVersion);
			xmldefs.LogProxy = LogProxy;

			sSql = xmldefs["delete_resource_sql_template", m_db.ResourceVersion, sSql];
			pdNames = xmldefs["delete_resource_param_descriptor", m_db.ResourceVersion, pdNames];
			IDbCommand cmd = m_db.CreateQueryCommand(sSql, pdNames, m_sInstanceId, m_sResourceId);
			m_db.ExecuteNonQuery(cmd);
		}

		protected bool LockResource()
		{
			LogProxy.WriteInfoMessage(String.Format("Acquiring a lock for {0}", m_sResourceId), new Location(Location.Here));

			// The WHERE clause is the lock test: it matches only when the row has no owner,
			// already belongs to m_sInstanceId, or has an EXPIRATION_TIME in the past. A match
			// sets this owner and moves the expiration to now plus m_nLockExpirationIntervalSec,
			// for example 30 s, so re-locking by the same owner renews that window.
			string sSql = "UPDATE " + m_sResourceTable + 
				" SET  OWNER_ID={0}, LAST_ACCESS_TIME= " + m_db.CurrentDateFunction + " , EXPIRATION_TIME= "+ m_db.CurrentDatePlusSeconds(m_nLockExpirationIntervalSec) +" WHERE (OWNER_ID IS NULL OR OWNER_ID={0} OR EXPIRATION_TIME < " + m_db.CurrentDateFunction + " ) AND RESOURCE_ID={1}";
			string pdNames = "<param_descriptors>" +
				"<param_descriptor name=\"OWNER_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
				"<param_descriptor name=\"RESOURCE_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
				"</param_descriptors>";

			RALLAVIO.Configuration.XmlDefinitions xmldefs = new RALLAVIO.Configuration.XmlDefinitions(ResourceLock.RESOURCE_LOCK_DEFINITION_FILE_NAME, false, m_db.ResourceVersion);
			xmldefs.LogProxy = LogProxy;

			sSql = xmldefs["lock_resource_sql_template", m_db.ResourceVersion, sSql];
			pdNames = xmldefs["lock_resource_param_descriptor", m_db.ResourceVersion, pdNames];
			IDbCommand cmd = m_db.CreateQueryCommand(sSql, pdNames, m_sInstanceId, m_sResourceId);
			int ret = m_db.ExecuteNonQuery(cmd);
			// One updated row means the lock is held; zero means another owner holds an unexpired
			// lock or the row is missing.
			if(ret == 1) return true;
			return false;
		}

		protected bool UnLockResource()
		{
			LogProxy.WriteInfoMessage(String.Format("Releasing a lock for {0}", m_sResourceId), new Location(Location.Here));

			// Clears owner and expiration only on a row this instance still owns, so a lock that
			// expired and was taken by another owner is not cleared.
			string sSql = "UPDATE " + m_sResourceTable + " SET  OWNER_ID=NULL, LAST_ACCESS_TIME= " + m_db.CurrentDateFunction + " , EXPIRATION_TIME=NULL  WHERE OWNER_ID={0} AND RESOURCE_ID={1}";
			string pdNames = "<param_descriptors>" +
				"<param_descriptor name=\"OWNER_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
				"<param_descriptor name=\"RESOURCE_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
				"</param_descriptors>";

			RALLAVIO.Configuration.XmlDefinitions xmldefs = new RALLAVIO.Configuration.XmlDefinitions(ResourceLock.RESOURCE_LOCK_DEFINITION_FILE_NAME, false, m_db.ResourceVersion);
			xmldefs.LogProxy = LogProxy;

			sSql = xmldefs["unlock_resource_sql_template", m_db.ResourceVersion, sSql];
			pdNames = xmldefs["unlock_resource_param_descriptor", m_db.ResourceVersion, pdNames];
			IDbCommand cmd = m_db.CreateQueryCommand(sSql, pdNames, m_sInstanceId, m_sResourceId);
			int ret = m_db.ExecuteNonQuery(cmd);
			if(ret == 1) return true;
			return false;
		}

        /// <summary>
        /// Returns the owner id of the resource, or null if it has none
        /// </summary>
        public string GetOwner()
        {
            LogProxy.WriteInfoMessage("Getting the owner for the resource: "+m_sResourceId, new Location(Location.Here));

            // The stored owner is returned even if its EXPIRATION_TIME has passed; this query
            // makes no expiry check.
            string sSql = "SELECT OWNER_ID FROM " + m_sResourceTable + " WHERE RESOURCE_ID={0}";
            string pdNames = "<param_descriptors>" +
                "<param_descriptor name=\"RESOURCE_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
                "</param_descriptors>";

            RALLAVIO.Configuration.XmlDefinitions xmldefs = new RALLAVIO.Configuration.XmlDefinitions(ResourceLock.RESOURCE_LOCK_DEFINITION_FILE_NAME, false, m_db.ResourceVersion);
            xmldefs.LogProxy = LogProxy;

            sSql = xmldefs["get_resource_owner_sql_template", m_db.ResourceVersion, sSql];
            pdNames = xmldefs["get_resource_owner_param_descriptor", m_db.ResourceVersion, pdNames];
            IDbCommand cmd = m_db.CreateQueryCommand(sSql, pdNames, m_sResourceId);

            object ret = m_db.ExecuteScalar(cmd);
            // A missing row and a NULL OWNER_ID both give null, and a non-string value also gives
            // null through the as cast.
            if (ret == null) return null;
            if (ret == System.DBNull.Value) return null;
            return ret as String;
        }//end of the method
		#endregion Helper methods

		#endregion Protected methods

	} // end of ResourceLock class

	/// <summary>
	/// Builds owner id strings from a base name plus the process id and, for thread ids, the
	/// current thread's id.
	/// </summary>
	public class InstanceId
	{
		public InstanceId()
		{
			// The default base is the name of the current process.
			m_sIdBase = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
		}
		public InstanceId(string sIdBase)
		{
			m_sIdBase = sIdBase;
		}


		public static string GetProcessInstanceId(string sIdBase)
		{
			// Process-wide id without the thread part, so all threads of a process share it.
			return String.Format("{0}_{1}", sIdBase, System.Diagnostics.Process.GetCurrentProcess().Id);
		}

		public static string GetThreadInstanceId(string sIdBase)
		{
			// The format is base_pid_threadid; base "db_persistent_data", process 4120 and thread
			// 7 give "db_persistent_data_4120_7".
			return String.Format("{0}_{1}_{2}", sIdBase, System.Diagnostics.Process.GetCurrentProcess().Id, System.AppDomain.GetCurrentThreadId());
		}
		public string GetProcessInstanceId()
		{
			return GetProcessInstanceId(m_sIdBase);
		}
		public string GetThreadInstanceId()
		{
			return GetThreadInstanceId(m_sIdBase);
		}

		public override string ToString()
		{
			// Returns the thread-scoped form, so the string made from one InstanceId differs
			// between threads.
			return GetThreadInstanceId();
		}

		/// <summary>
		/// Lets an InstanceId be assigned where a string is expected, as ResourceLock's
		/// constructors do; a null iid throws when ToString is called.
		/// </summary>
		public static implicit operator string(InstanceId iid)
		{
			return iid.ToString();
		}

		protected string m_sIdBase;
	}
} // end of namespace RALLAVIO.Services.ResourceManagement
