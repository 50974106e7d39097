/*
 * Coordinates exclusive use of a resource, identified by a 128-bit id kept as two long columns,
 * through one row of a database table; any caller using the same table and id competes for that
 * row. Constructors look the row up with Exists, which also adopts an unexpired lock already held
 * by the same owner id, and insert the row if it is missing. Acquire repeats a conditional UPDATE
 * that claims the row when it is free, already this owner's, or past its expiration time, and
 * Release or Dispose clears the owner with a second UPDATE. Expiry is judged on the database
 * clock, and m_bLocked caches whether this instance believes it holds the row.
 */
using System;
using System.Data;
using System.Threading;

using RALLAVIO.Common;
using RALLAVIO.Data;

namespace RALLAVIO.Services.ResourceManagement
{
	/// <summary>
	/// Implements resource locking using a database table as a backend.
	/// The ResourceLock class itself is not thread safe!
	/// Client code uses ResourceLock as follows: 
	/// 1. Instantiate the resource lock. Client must provide the ResourceLock object with a unique owner id and unique resource id.
	/// 2. Call CreateIfDoesNotExist at least once during the application lifetime
	/// 3. Lock a resource when you want to use it
	/// 4. Release when you're done
	/// 5. Call DeleteIfExistsAndOwned at least once during the application lifetime
	/// </summary>
	public class Integer128ResourceLock : IDisposable
	{
		/// <summary>
		/// The table name is concatenated into every SQL statement; only the id and owner values go
		/// through parameters.
		/// </summary>
		protected string m_sResourceTable;
		protected Integer128 m_resourceId;
		/// <summary>
		/// Written to OwnerId to mark the holder; two instances given the same value count as the
		/// same holder, so either can re-acquire or release the other's lock.
		/// </summary>
		protected int m_nOwner;
		/// <summary>
		/// While set, Acquire returns true at once without touching the database.
		/// </summary>
		protected bool m_bLocked = false;
		protected IDb m_db;
		/// <summary>
		/// Seeded from the tick count cast to int, which keeps only its low 32 bits; Acquire wraps
		/// each Next call in Monitor on this object because Random is not safe for concurrent use.
		/// </summary>
		protected Random m_rand = new Random( (int) System.DateTime.Now.Ticks);

		/// <summary>
		/// Both the minimum wait and the exclusive upper bound of the random jitter added to each
		/// wait, in milliseconds.
		/// </summary>
		public int MinDelayMsec = 1000;
		/// <summary>
		/// Number of retries over which the base wait ramps down; see the trace in Acquire.
		/// </summary>
		public int RetryRampNumber = 10;

		protected ILogProxy m_LogProxy = new ZeroLogProxy();

		public Integer128ResourceLock( IDb db, int nOwner, Integer128 resourceId)
		{
			// Default table name for the constructors that take none.
			m_sResourceTable = "ResourceLock";
			m_db = db;
			m_resourceId = resourceId;
			m_nOwner = nOwner;
			// Construction runs a SELECT, and an INSERT when no row exists, so a constructor can
			// throw on a database failure.
			CreateIfDoesNotExist();
		}
		
		public Integer128ResourceLock( IDb db, int nOwner, Integer128 resourceId, ILogProxy logProxy)
		{
			m_sResourceTable = "ResourceLock";
			m_db = db;
			m_resourceId = resourceId;
			m_nOwner = nOwner;
			// Assigned before CreateIfDoesNotExist so that its log messages go to the supplied
			// proxy.
			LogProxy = logProxy;
			CreateIfDoesNotExist();
		}
		
		public Integer128ResourceLock( IDb db, string sResourceTable, int nOwner, Integer128 resourceId)
		{
			m_sResourceTable = sResourceTable;
			m_db = db;
			m_resourceId = resourceId;
			m_nOwner = nOwner;
			CreateIfDoesNotExist();
		}

		public Integer128ResourceLock( IDb db, string sResourceTable, int nOwner, Integer128 resourceId, ILogProxy logProxy)
		{
			m_sResourceTable = sResourceTable;
			m_db = db;
			m_resourceId = resourceId;
			m_nOwner = nOwner;
			LogProxy = logProxy;
			CreateIfDoesNotExist();
		}

		//does not require locking
		public ILogProxy LogProxy { get{ return m_LogProxy; } set{ if(value == null){ m_LogProxy = new ZeroLogProxy(); return;} m_LogProxy = value;} }

		public void CreateIfDoesNotExist( )
		{
			// Exists may set m_bLocked as a side effect, so a lock this owner already holds and
			// that has not expired is adopted here without an insert.
			if( !m_bLocked && !Exists())
			{
				CreateResource();
			}
		}

		public void DeleteIfExistsAndOwned()
		{
			// m_bLocked is left unchanged; the row goes only when it is unowned, owned by this
			// owner, or expired, and otherwise nothing is deleted and no error is raised.
			DeleteResource();
		}

		public void AcquireOrThrow( int nLockExpirationIntervalSec, int nTimeoutSec)
		{
			if( !Acquire( nLockExpirationIntervalSec, nTimeoutSec))
				throw new ResourceLockFailedException( "Acquiring lock timed out");
		}

		/// <summary>
		/// The first attempt runs at once; after a failure one sleep always follows before the
		/// deadline is checked, so a timeout of 0 still waits about one to two seconds with the
		/// defaults before returning false.
		/// </summary>
		public bool Acquire( int nLockExpirationIntervalSec, int nTimeoutSec)
		{
			Location here = new Location("Quatevel.DuplicateDetector.ResourceLock.Acquire()");
			if( m_bLocked)
				return true;
			// The deadline uses the local clock, while lock expiry is judged by the database
			// clock.
			DateTime end = DateTime.Now + TimeSpan.FromSeconds( nTimeoutSec);
			m_bLocked = LockResource( nLockExpirationIntervalSec);
			if( !m_bLocked)
			{
				int nBaseDelay = MinDelayMsec, nRandomDelay;
				Monitor.Enter( m_rand);
				try
				{
					nRandomDelay = m_rand.Next( MinDelayMsec);
				}
				finally
				{
					Monitor.Exit( m_rand);
				}
				LogProxy.WriteDebugMessage( string.Format( "Resource {0} is unavailable, waiting for {1} milliseconds", m_resourceId, nBaseDelay + nRandomDelay), here);
				Thread.Sleep( nBaseDelay + nRandomDelay); 
				// With the defaults 1000 and 10, the waits run 1000 ms, 1000 ms, then 10000, 9000
				// and so on down to 1000 ms, then 1000 ms from there on, each plus 0 to 999 ms of
				// jitter; the deadline is checked only before a sleep, so the last sleep can run
				// past it.
				int nRetryCounter = RetryRampNumber;
				while( DateTime.Now < end && !m_bLocked) //loop-to-timeout
				{
					Monitor.Enter( m_rand);
					try
					{
						nRandomDelay = m_rand.Next( MinDelayMsec);
					}
					finally
					{
						Monitor.Exit( m_rand);
					}
					LogProxy.WriteDebugMessage( string.Format( "Resource {0} is unavailable, waiting for {1} milliseconds", m_resourceId, nBaseDelay + nRandomDelay), here);
					Thread.Sleep( nBaseDelay + nRandomDelay);
					// A lock obtained after the deadline passed during the sleep is still kept and
					// reported as success.
					m_bLocked = LockResource( nLockExpirationIntervalSec);
					if( nRetryCounter > 0)
						nBaseDelay = nRetryCounter * MinDelayMsec;
					nRetryCounter--;
				}
			}
			return m_bLocked;
		}
		
		public void Release()
		{
			if( m_bLocked) //not locked, don't do any db operations
			{
				// The flag is cleared only when exactly one row still carries this owner id; if
				// none does, for example after the lock expired and another owner took the row,
				// the flag stays set.
				if( UnLockResource())
					m_bLocked = false;
			}
		}

		/// <summary>
		/// Lets a using block release the lock; the row itself is kept.
		/// </summary>
		public void Dispose()
		{
			Release();
		}

		protected bool Exists()
		{
			Location here = new Location("Quatevel.DuplicateDetector.ResourceLock.Exists()");
			LogProxy.WriteInfoMessage(string.Format("Checking whether resource exists: {0}", m_resourceId), here);
			// Selects the database's current time alongside the row so that expiry is compared on
			// the database clock.
			string sSQLQueryString = "SELECT ResourceIdHigh, ResourceIdLow, OwnerId, LastAccessTime, ExpirationTime, "
				+ m_db.CurrentDateFunction
				+ " AS CurrentTime FROM " 
				+ m_sResourceTable 
				+ " WHERE ResourceIdHigh={0} and ResourceIdLow={1} ";
			ParamDescriptorCollection pParams;
			pParams = new ParamDescriptorCollection();
			pParams.Add( new ParamDescriptor("ResourceIdHigh", DataType.Long, ParameterDirection.Input, 8, m_resourceId.High));
			pParams.Add( new ParamDescriptor("ResourceIdLow", DataType.Long, ParameterDirection.Input, 8, m_resourceId.Low));
			IDbCommand command = m_db.CreateQueryCommand( sSQLQueryString, pParams);
			IDbDataAdapter adap = m_db.CreateDataAdapter( command);
			DataSet ds = m_db.FillDataSet( adap, m_sResourceTable);
			// No row means the resource was never created or has been deleted.
			if( ds.Tables[0].Rows.Count == 0)
				return false;
			DbRow row = new DbRow( ds.Tables[0].Rows[0]);
			// A NULL owner reads as -1, which matches only an owner id of -1.
			if( row.IntegerValue["OwnerId", -1] == m_nOwner)
			{
				//check if locked:
				DateTime expires = row.DateTimeValue["ExpirationTime", DateTime.MinValue];
				DateTime now = row.DateTimeValue["CurrentTime"];
				// A NULL ExpirationTime reads as DateTime.MinValue, so an unowned or released row
				// is never treated as locked.
				if( expires > now)
				{
					m_bLocked = true;
				}
			}			
			return true; //never thrown exception in this version, so always returning true
		}

		protected void CreateResource()
		{
			Location here = new Location("Quatevel.DuplicateDetector.ResourceLock.CreateResource()");
			LogProxy.WriteInfoMessage(string.Format("Creating resource: {0}", m_resourceId), here);
			// Only the id and LastAccessTime are supplied; OwnerId and ExpirationTime are not set
			// by this insert.
			string sSQLInsertString = "INSERT INTO " + m_sResourceTable
				+ " (ResourceIdHigh, ResourceIdLow, LastAccessTime) VALUES({0}, {1}, "
				+ m_db.CurrentDateFunction
				+ " ) ";
			ParamDescriptorCollection pParams;
			pParams = new ParamDescriptorCollection();
			pParams.Add( new ParamDescriptor("ResourceIdHigh", DataType.Long, ParameterDirection.Input, 8, m_resourceId.High));
			pParams.Add( new ParamDescriptor("ResourceIdLow", DataType.Long, ParameterDirection.Input, 8, m_resourceId.Low));
			IDbCommand command = m_db.CreateQueryCommand( sSQLInsertString, pParams);
			int nCount = m_db.ExecuteNonQuery( command);
			if( nCount != 1) //insert wasn't successful
			{
				throw new Exception ("Resource " + m_resourceId + "was not created");
			}
		}

		/// <summary>
		/// Deletes a resource iff it is not owned, owned by this owner or
		/// if the lock for it expired.
		/// </summary>
		protected void DeleteResource()
		{
			Location here = new Location("Quatevel.DuplicateDetector.ResourceLock.DeleteResource()");
			LogProxy.WriteInfoMessage(string.Format("Deleting resource: {0}", m_resourceId), here);
			
			string sSQLDeleteString = "DELETE FROM " + m_sResourceTable 
				+ " WHERE (OwnerId IS NULL OR OwnerId={0} OR ExpirationTime < "
				+ m_db.CurrentDateFunction
				+ " ) AND ResourceIdHigh={1} AND ResourceIdLow={2}";
			ParamDescriptorCollection pParams;
			pParams = new ParamDescriptorCollection();
			pParams.Add( new ParamDescriptor("OwnerId", DataType.Int, ParameterDirection.Input, 4, m_nOwner));
			pParams.Add( new ParamDescriptor("ResourceIdHigh", DataType.Long, ParameterDirection.Input, 8, m_resourceId.High));
			pParams.Add( new ParamDescriptor("ResourceIdLow", DataType.Long, ParameterDirection.Input, 8, m_resourceId.Low));
			IDbCommand command = m_db.CreateQueryCommand( sSQLDeleteString, pParams);
			m_db.ExecuteNonQuery( command);
		}
		
		protected bool LockResource( int nLockExpirationIntervalSec)
		{
			Location here = new Location("Quatevel.DuplicateDetector.ResourceLock.LockResource()");
			LogProxy.WriteInfoMessage(string.Format("Trying to acquire a lock for {0}", m_resourceId), here);
			// The condition and the claim are in one UPDATE, so the row is taken only if it is
			// free, already this owner's (which renews its expiration), or expired when the
			// database runs the statement.
			string sSQLLockString = "UPDATE " + m_sResourceTable 
				+ " SET  OwnerId={0}, LastAccessTime= "
				+ m_db.CurrentDateFunction
				+ " , ExpirationTime= "
				+ m_db.CurrentDatePlusSeconds( nLockExpirationIntervalSec)
				+ " WHERE (OwnerId IS NULL OR OwnerId={0} OR ExpirationTime < "
				+ m_db.CurrentDateFunction
				+ " ) AND ResourceIdHigh={1} AND ResourceIdLow={2}";
			ParamDescriptorCollection pParams;
			pParams = new ParamDescriptorCollection();
			pParams.Add( new ParamDescriptor("OwnerId", DataType.Int, ParameterDirection.Input, 4, m_nOwner));
			pParams.Add( new ParamDescriptor("ResourceIdHigh", DataType.Long, ParameterDirection.Input, 8, m_resourceId.High));
			pParams.Add( new ParamDescriptor("ResourceIdLow", DataType.Long, ParameterDirection.Input, 8, m_resourceId.Low));

			IDbCommand command = m_db.CreateQueryCommand( sSQLLockString, pParams);
			int nCount = m_db.ExecuteNonQuery( command);
			// Zero rows means another owner holds an unexpired lock or the row does not exist.
			if( nCount == 1) //lock was successful
				return true;
			return false;
		}

		/// <summary>
		/// Releases a resource
		/// </summary>
		protected bool UnLockResource()
		{
			Location here = new Location("Quatevel.DuplicateDetector.ResourceLock.UnLockResource()");
			LogProxy.WriteInfoMessage(string.Format("Releasing a lock for {0}", m_resourceId), here);
			
			// Only a row owned by this owner is cleared; the NULL ExpirationTime also makes Exists
			// read it as unlocked.
			string sSQLUnLockString = "UPDATE " + m_sResourceTable 
				+ " SET  OwnerId=NULL, LastAccessTime= "
				+ m_db.CurrentDateFunction
				+ " , ExpirationTime=NULL "
				+ " WHERE OwnerId={0} AND ResourceIdHigh={1} AND ResourceIdLow={2}";
			ParamDescriptorCollection pParams;
			pParams = new ParamDescriptorCollection();
			pParams.Add( new ParamDescriptor("OwnerId", DataType.Int, ParameterDirection.Input, 4, m_nOwner));
			pParams.Add( new ParamDescriptor("ResourceIdHigh", DataType.Long, ParameterDirection.Input, 8, m_resourceId.High));
			pParams.Add( new ParamDescriptor("ResourceIdLow", DataType.Long, ParameterDirection.Input, 8, m_resourceId.Low));
			IDbCommand command = m_db.CreateQueryCommand( sSQLUnLockString, pParams);
			int nCount = m_db.ExecuteNonQuery( command);
			if( nCount == 1) //unlock was successful
				return true;
			return false;
		}
		/// <summary>
		/// Returns resource owner id
		/// </summary>
		public bool GetOwner( out int nOwnerId)
		{
			// Stays -1 whenever the method returns false.
			nOwnerId = -1;
			Location here = new Location("Quatevel.DuplicateDetector.ResourceLock.GetOwner()");
			LogProxy.WriteInfoMessage("Getting the owner for the resource: " + m_resourceId, here);

			string sSQLQueryString = "SELECT OwnerId FROM " 
				+ m_sResourceTable 
				+ " WHERE ResourceIdHigh={0} AND ResourceIdLow={1}";
			ParamDescriptorCollection pParams = new ParamDescriptorCollection();
			pParams.Add( new ParamDescriptor("ResourceIdHigh", DataType.Long, ParameterDirection.Input, 8, m_resourceId.High));
			pParams.Add( new ParamDescriptor("ResourceIdLow", DataType.Long, ParameterDirection.Input, 8, m_resourceId.Low));
			IDbCommand command = m_db.CreateQueryCommand( sSQLQueryString, pParams);
			// Returns false both for a missing row and for a row whose OwnerId is NULL; the cast
			// expects the provider to return OwnerId as a boxed int.
			Object scalar = m_db.ExecuteScalar( command);
			if( scalar == null || scalar == DBNull.Value)
				return false;
			else
				nOwnerId = (int) scalar;
			return true;
		}
	}
}
