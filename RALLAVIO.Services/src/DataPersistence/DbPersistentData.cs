/*
 * Stores serialized objects in a database table keyed by session and object key, guarding each
 * read, write and delete with a ResourceLock on the resource id session.key. An instance is set up
 * either through a constructor or through Initialize from an XML section, and Session must be
 * non-null before any data call or that call throws. Each operation builds default SQL and
 * parameter descriptors, lets XmlDefinitions replace them for the database's ResourceVersion, and
 * runs them through IDb. Objects go in and out as bytes produced by BinaryFormatter in Serialize
 * and DeSerialize.
 */
namespace RALLAVIO.Services.DataPersistence
{
	using System;
	using System.Data;
	using System.IO;
	using System.Xml;
	using System.Text;
	using System.Runtime.Serialization.Formatters.Binary;

	using RALLAVIO.Common;
	using RALLAVIO.Configuration;
	using RALLAVIO.Data;
	using RALLAVIO.Services.ResourceManagement;

	/// <summary>
	/// Summary description for DbPersistentData.
	/// </summary>
	public class DbPersistentData : IPersistentData, IConfigurationObject
	{
		/// <summary>
		/// Name of the definitions file that every data operation looks up its SQL and descriptor
		/// overrides in.
		/// </summary>
		public const string DB_PERSISTENT_DATA_DEFINITION_FILE_NAME = "DbPersistentDataDefinitions.xml";
		/// <summary>
		/// Base for the lock owner id; InstanceId.GetThreadInstanceId adds the process and thread
		/// id, so each thread counts as a separate owner.
		/// </summary>
		public const string instance_name_base = "db_persistent_data";

		#region IPersistentData Members
		public string Session
		{
			get
			{
				return m_sSession;
			}
			set
			{
				m_sSession = value;
			}
		}
		#endregion

		/// <summary>
		/// Leaves the database, the table names and the session null; Initialize or the setters
		/// must fill them before GetData, PutData or DeleteData, which throw while Session is null.
		/// </summary>
		public DbPersistentData()
		{
			m_db = null;
			m_sDataTableName = null;
			m_sResourceTableName = null;
			m_sSession = null;
		}
		public DbPersistentData(string sDataTable, IDb db, string sResourceTable)
		{
			m_db = db;
			m_sDataTableName = sDataTable;
			m_sResourceTableName = sResourceTable;
			m_sSession = null;
		}

		/// <summary>
		/// nLockDurationSec becomes the expiration interval of each ResourceLock, that is, how long
		/// a held lock stays valid before another owner may take it.
		/// </summary>
		public DbPersistentData(string sDataTable, IDb db, string sResourceTable, int nLockDurationSec)
		{
			m_db = db;
			m_sDataTableName = sDataTable;
			m_sResourceTableName = sResourceTable;
			m_sSession = null;
			m_nLockDurationSec = nLockDurationSec;
		}

		#region IPersistentData Members
		protected string m_sId = String.Empty;
		/// <summary>
		/// Passed to each ResourceLock as its expiration interval; it is 30 unless a constructor or
		/// Initialize sets it.
		/// </summary>
		protected int m_nLockDurationSec = 30;
		protected ILogProxy m_LogProxy = new ZeroLogProxy();

		public ILogProxy LogProxy 
		{
			get
			{
				return m_LogProxy;
			}
			set 
			{
				// A null value is replaced by a ZeroLogProxy, so code that logs through m_LogProxy
				// never has to check for null.
				if(value == null)
				{
					m_LogProxy = new ZeroLogProxy();
				}
				else
				{
					m_LogProxy = value; 
				}
			}
		}
		public int LockDurationSec
		{
			get
			{
				return m_nLockDurationSec;
			}
			set
			{
				m_nLockDurationSec = value;
			}
		}

		/// <summary>
		/// Returns the stored object, or def_obj if it could not be read
		/// </summary>
		public object GetData(string sKey, int nTimeoutSec, object def_obj)
		{
			// A lock timeout still reaches the caller; any other failure, such as an uninitialized
			// Session or a failed deserialization, yields def_obj instead. When no row exists the
			// inner call returns null, not def_obj.
			try
			{
				return GetData(sKey, nTimeoutSec);
			}
			catch (ResourceLockFailedException e)
			{
				throw e; // don't hide this, it's a valid exception
			}
			catch (Exception)
			{
				return def_obj;
			}
		}

		/// <summary>
		/// GetData here
		/// </summary>
		public object GetData(string sKey, int nTimeoutSec)
		{
			// Checked before the lock is built, since the session forms part of the lock's
			// resource id.
			if (m_sSession == null) throw new Exception("Session was not initialized");

			// The resource id joins session and key with a dot, so session "S1" and key "cart"
			// give "S1.cart". The constructor inserts that row into the resource table if it is
			// absent, and the using block releases the lock through Dispose on every exit,
			// including exceptions. No log proxy is passed here, so the lock logs to its own
			// ZeroLogProxy.
			using (ResourceLock rl = new ResourceLock(m_db, m_sResourceTableName, m_sSession + "."+sKey, m_nLockDurationSec, InstanceId.GetThreadInstanceId(instance_name_base)))
			{
				// Throws ResourceLockFailedException when the lock isn't obtained within
				// nTimeoutSec; the query below runs only while this thread holds the lock.
				rl.AcquireOrThrow(nTimeoutSec);

				object ret_obj = null;
				// {0} and {1} are bound to the first and second values given to
				// CreateQueryCommand, here m_sSession and sKey, matching the order of the
				// descriptor list.
				string sSql = "SELECT DATA FROM " + m_sDataTableName +" WHERE SESSION_ID={0} AND OBJECT_KEY={1}";
				string pdNames = "<param_descriptors>" +
					"<param_descriptor name=\"SESSION_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
					"<param_descriptor name=\"OBJECT_KEY\" type=\"AnsiString\" direction=\"Input\"/>" +
					"</param_descriptors>";

				RALLAVIO.Configuration.XmlDefinitions xmldefs = new RALLAVIO.Configuration.XmlDefinitions(DbPersistentData.DB_PERSISTENT_DATA_DEFINITION_FILE_NAME, false, m_db.ResourceVersion);
				xmldefs.LogProxy = m_LogProxy;

				// The inline SQL and descriptor are passed along with the tag and ResourceVersion,
				// so the definitions file can supply database-specific text in their place.
				sSql = xmldefs["get_data_sql_template", m_db.ResourceVersion, sSql];
				pdNames = xmldefs["get_data_param_descriptor", m_db.ResourceVersion, pdNames];
				IDbCommand cmd = m_db.CreateQueryCommand(sSql, pdNames, m_sSession, sKey);

				// When no row matches, dat is null and the method returns null; the cast expects
				// the DATA column to come back as a byte array.
				byte[] dat = (byte[])m_db.ExecuteScalar(cmd);
				if(dat != null)
				{
					ret_obj = DeSerialize(dat);
				}

				return ret_obj;

			} // end of using resource lock
		} // end of GetData method

		/// <summary>
		/// contemporary PutData
		/// </summary>
		public void PutData(string sKey, int nTimeoutSec, object obj)
		{
			// Serialization runs before the session check and the lock, so an object that can't be
			// serialized fails without touching the database.
			byte[] dat = Serialize(obj);

			if (m_sSession == null) throw new Exception("Session was not initialized");

			using (ResourceLock rl = new ResourceLock(m_db, m_sResourceTableName, m_sSession + "."+sKey, m_nLockDurationSec, InstanceId.GetThreadInstanceId(instance_name_base)))
			{
				rl.AcquireOrThrow(nTimeoutSec);

				// The update runs first, and a new row is inserted only when the update doesn't
				// affect exactly one row. Both steps run under the same lock, so other callers
				// locking the same key can't run between them. InsertData's result isn't checked
				// here.
				if (!UpdateData(sKey, dat))
				{
					InsertData(sKey, dat);
				}

			} // end of using resource lock
		} // end of PutData method

		/// <summary>
		/// protected Insert
		/// </summary>
		protected bool InsertData(string sKey, byte[] data)
		{
			// The modification time comes from the database's own date function rather than from a
			// bound parameter.
			string sSql = "INSERT INTO " + m_sDataTableName + 
				" (SESSION_ID, OBJECT_KEY, DATA, MODIFICATION_TIME)" + 
				" VALUES({0}, {1}, {2}, " + m_db.CurrentDateFunction + " )";
			string pdNames = "<param_descriptors>" +
				"<param_descriptor name=\"SESSION_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
				"<param_descriptor name=\"OBJECT_KEY\" type=\"AnsiString\" direction=\"Input\"/>" +
				"<param_descriptor name=\"DATA\" type=\"Binary\" direction=\"Input\"/>" +
				"</param_descriptors>";

			RALLAVIO.Configuration.XmlDefinitions xmldefs = new RALLAVIO.Configuration.XmlDefinitions(DbPersistentData.DB_PERSISTENT_DATA_DEFINITION_FILE_NAME, false, m_db.ResourceVersion);
			xmldefs.LogProxy = m_LogProxy;

			sSql = xmldefs["insert_data_sql_template", m_db.ResourceVersion, sSql];
			pdNames = xmldefs["insert_data_param_descriptor", m_db.ResourceVersion, pdNames];
			IDbCommand cmd = m_db.CreateQueryCommand(sSql, pdNames, m_sSession, sKey, data);
			int ret = m_db.ExecuteNonQuery(cmd);
			// Success means exactly one row was inserted.
			if(ret == 1) return true;
			return false;
		} // end of InsertData method

		/// <summary>
		/// protected Update
		/// </summary>
		protected bool UpdateData(string sKey, byte[] data)
		{
			// {2} is the third value given to CreateQueryCommand, the data bytes, even though it
			// appears first in the text; placeholders follow the order of the arguments, not their
			// position in the SQL.
			string sSql = "UPDATE " + m_sDataTableName + 
				" SET DATA={2}, MODIFICATION_TIME="+ m_db.CurrentDateFunction +" WHERE SESSION_ID={0} AND OBJECT_KEY={1}";
			string pdNames = "<param_descriptors>" +
				"<param_descriptor name=\"SESSION_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
				"<param_descriptor name=\"OBJECT_KEY\" type=\"AnsiString\" direction=\"Input\"/>" +
				"<param_descriptor name=\"DATA\" type=\"Binary\" direction=\"Input\"/>" +
				"</param_descriptors>";

			RALLAVIO.Configuration.XmlDefinitions xmldefs = new RALLAVIO.Configuration.XmlDefinitions(DbPersistentData.DB_PERSISTENT_DATA_DEFINITION_FILE_NAME, false, m_db.ResourceVersion);
			xmldefs.LogProxy = m_LogProxy;

			sSql = xmldefs["update_data_sql_template", m_db.ResourceVersion, sSql];
			pdNames = xmldefs["update_data_param_descriptor", m_db.ResourceVersion, pdNames];
			IDbCommand cmd = m_db.CreateQueryCommand(sSql, pdNames, m_sSession, sKey, data);
			int ret = m_db.ExecuteNonQuery(cmd);
			// Zero affected rows means there is no row for this session and key yet, which makes
			// PutData fall back to InsertData.
			if(ret == 1) return true;
			return false;
		} // end of UpdateData method

		/// <summary>
		/// contemporary DeleteData method
		/// </summary>
		public void DeleteData(string sKey, int nTimeoutSec)
		{
			if (m_sSession == null) throw new Exception("Session was not initialized");
			using (ResourceLock rl = new ResourceLock(m_db, m_sResourceTableName, m_sSession + "."+sKey, m_nLockDurationSec, InstanceId.GetThreadInstanceId(instance_name_base)))
			{
				rl.AcquireOrThrow(nTimeoutSec);

				// The affected-row count is ignored, so deleting a key that has no row is not
				// treated as an error here. The resource-table row for session.key is left in
				// place.
				string sSql = "DELETE FROM " + m_sDataTableName +" WHERE SESSION_ID={0} AND OBJECT_KEY={1}";
				string pdNames = "<param_descriptors>" +
					"<param_descriptor name=\"SESSION_ID\" type=\"AnsiString\" direction=\"Input\"/>" +
					"<param_descriptor name=\"OBJECT_KEY\" type=\"AnsiString\" direction=\"Input\"/>" +
					"</param_descriptors>";

				RALLAVIO.Configuration.XmlDefinitions xmldefs = new RALLAVIO.Configuration.XmlDefinitions(DbPersistentData.DB_PERSISTENT_DATA_DEFINITION_FILE_NAME, false, m_db.ResourceVersion);
				xmldefs.LogProxy = m_LogProxy;

				sSql = xmldefs["delete_data_sql_template", m_db.ResourceVersion, sSql];
				pdNames = xmldefs["delete_data_param_descriptor", m_db.ResourceVersion, pdNames];
				IDbCommand cmd = m_db.CreateQueryCommand(sSql, pdNames, m_sSession, sKey);
				m_db.ExecuteNonQuery(cmd);
			} // end of using resource lock

		} // end of DeleteData method

		#endregion

		#region Helpers

		/// <summary>
		/// Serialization
		/// </summary>
		public static byte[] Serialize(object data)
		{
			// Writes the whole object graph into a memory stream, rewinds it and copies its full
			// length into a new array; these bytes are what DATA stores and what DeSerialize reads
			// back.
			BinaryFormatter bf = new BinaryFormatter();

			using (MemoryStream ms = new MemoryStream())
			{
				bf.Serialize(ms, data);
				ms.Seek(0, System.IO.SeekOrigin.Begin);
				byte[] ret = new byte[ms.Length];
				ms.Read(ret, 0, ret.Length);
				return ret;
			}
		} // end of Serialize method

		/// <summary>
		/// DeSerialization
		/// </summary>
		public static object DeSerialize(byte[] data)
		{
			BinaryFormatter bf = new BinaryFormatter();

			using (MemoryStream ms = new MemoryStream())
			{
				// Copies the bytes into the stream, then rewinds so that Deserialize reads from
				// the first byte rather than from the end.
				ms.Write(data, 0, data.Length);
				ms.Seek(0, System.IO.SeekOrigin.Begin);

				return bf.Deserialize(ms);
			}
		} // end of DeSerialize method

		#endregion Helpers

		/// <summary>
		/// IDb that we are using
		/// </summary>
		protected IDb m_db;
		protected string m_sDataTableName;
		protected string m_sResourceTableName;
		protected string m_sSession;

		#region IConfigurationObject Members

        /// <summary>
        /// No configuration view is provided; callers always get null.
        /// </summary>
        public IConfigurationView GetView(bool bEditable)
        {
            return null;
        }

        public string Id 
		{
			set 
			{
				m_sId = value;
			}

			get 
			{
				return m_sId;
			}
		} // end of Id property

		/// <summary>
		/// No configuration section is produced; callers always get null.
		/// </summary>
		public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
		{
			return null;
		}
		/// <summary>
		/// Names of the XmlDefinitions entries: the first eight are the keys the data methods look
		/// up, and the last two match the keys used by ResourceLock.GetOwner.
		/// </summary>
		public abstract class tag
		{
			public const string get_data_sql_template = "get_data_sql_template";
			public const string get_data_param_descriptor = "get_data_param_descriptor";
			public const string insert_data_sql_template = "insert_data_sql_template";
			public const string insert_data_param_descriptor = "insert_data_param_descriptor";
			public const string update_data_sql_template = "update_data_sql_template";
			public const string update_data_param_descriptor = "update_data_param_descriptor";
			public const string delete_data_sql_template = "delete_data_sql_template";
			public const string delete_data_param_descriptor = "delete_data_param_descriptor";

            public const string get_resource_owner_sql_template = "get_resource_owner_sql_template";
            public const string get_resource_owner_param_descriptor = "get_resource_owner_param_descriptor";
        }

        /// <summary>
        /// Reads the id from the parent element of the section, then the data and resource table
        /// names, the lock duration (30 when absent) and an optional session. A session left null
        /// must be set through Session before any data call.
        /// </summary>
        public void Initialize(XmlElement configuration_section)
        {
            XmlConfig config = new XmlConfig(configuration_section);

            m_sId = config.GetString("parent::*/@id", String.Empty);

            m_sDataTableName = config.GetString("data_table");

            string sDatabaseId = config.GetString("database_id");
            // The database is built from the descriptor under //databases whose id equals
            // database_id; for example, database_id "main" selects
            // database_descriptor[@id='main'].
            m_db = DbFactory.CreateDatabase(config, String.Format("//databases/database_descriptor[@id='{0}']", sDatabaseId));
            m_sResourceTableName = config.GetString("resource_table");

            m_nLockDurationSec = config.GetInt("lock_duration_sec", 30);

            m_sSession = config.GetString("session", null);

        }
        #endregion
    } // end of DbPersistentData class
} // end of namespace RALLAVIO.Services.DataPersistence
