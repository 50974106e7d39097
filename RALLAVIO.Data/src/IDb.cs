using System;
using System.Data;
using System.Collections.Specialized;

namespace RALLAVIO.Data {
  /// <summary>
  /// Enumeration of data types supported by the Database classes.
  /// </summary>
	public enum DataType {
		/// <summary>
		/// The numeric values are fixed from 0 upward in this order. Inserting or reordering
		/// members changes any value that is stored or compared as an integer.
		/// </summary>
		AnsiString = 0,
		UnicodeString,
		AnsiStringFixedLength,
		UnicodeStringFixedLength,
		Binary,
		Text,
		UnicodeText,
		Boolean,
		Byte,
		Char,
		UnicodeChar,
		DateTime,
		Double,
		Decimal,
		Int,
		Long,
		Recordset,
		UniqueIdentifier,
    /// <summary>
    /// DataTypeConverter.ToType has no case for Xml and throws for it.
    /// </summary>
    Xml,
  }

	/// <summary>
  /// Defines the interface that all Database classes must implement.
	/// </summary>
	public interface IDb : IDisposable {
    #region Creating Commands
    /// <summary>
    /// Creates an IDbCommand instance that contains the specified query.
    /// </summary>
    /// <param name="sSql">The query (sql statement or procedure call) to create a command for.</param>
    /// <returns>An IDbCommand instance that contains the passed query.  Returned command will contain an IDbParamDescriptor for each parameter found in the passed query.</returns>
    IDbCommand CreateQueryCommand(string sSql);

    /// <summary>
    /// Create an IDbCommand instance that contains the specified SQL query and parameters.
    /// </summary>
    /// <param name="sSqlTemplate">SQL Template to use.</param>
    /// <param name="sParamDescriptorXml">XML string containing parameter descriptions.</param>
    /// <param name="values">Values to insert into the parameterized SQL query.</param>
    /// <returns>An IDbCommand instance that contains the passed query.</returns>
    IDbCommand CreateQueryCommand(string sSqlTemplate, string sParamDescriptorXml, params object[] values);
    /// <summary>
    /// Creates an IDbCommand instance that contains the specified SQL query and parameters.
    /// </summary>
    /// <param name="sSqlTemplate">Sql Template to use.</param>
    /// <param name="parameters">Params to use with the SQL Template.</param>
    /// <returns>An IDbCommand instance that contains the passed query.</returns>
    IDbCommand CreateQueryCommand(string sSqlTemplate, params IDbParameter[] parameters);

    /// <summary>
    /// Creates an IDbCommand instance that contains the specified SQL Query and parameters.
    /// </summary>
    /// <param name="sSqlTemplate">Sql Template to use.</param>
    /// <param name="parameters">Params to use with the SQL Template.</param>
    /// <returns>An IDbCommand instance that contains the passed query.</returns>
    IDbCommand CreateQueryCommand(string sSqlTemplate, ParamDescriptorCollection parameters);

    /// <summary>
    /// Create an IDbCommand instance that contains the specified stored procedure call and parameters.
    /// </summary>
    /// <param name="sProcName">Name of Procedure.</param>
    /// <param name="sParamDescriptorXml">XML string containing parameter descriptions.</param>
    /// <param name="values">Values to use with the stored procedure.</param>
    /// <returns>An IDbCommand instance that contains the passed query.</returns>
    IDbCommand CreateProcedureCommand(string sProcName, string sParamDescriptorXml, params object[] values);

    /// <summary>
    /// Creates an IDbCommand instance that contains the specified stored procedure call and parameters.
    /// </summary>
    /// <param name="sProcName">Name of Procedure.</param>
    /// <param name="parameters">Params to use with the Procedure.</param>
    /// <returns>An IDbCommand instance that contains the passed query.</returns>
    IDbCommand CreateProcedureCommand(string sProcName, params IDbParameter[] parameters);


    /// <summary>
    /// Creates an IDbCommand instance that contains the specified stored procedure call and parameters.
    /// </summary>
    /// <param name="sProcName">Name of procedure.</param>
    /// <param name="parameters">Parameters to use with the Procedure.</param>
    /// <returns>An IDbCommand instance that contains the passed query.</returns>
    IDbCommand CreateProcedureCommand(string sProcName, ParamDescriptorCollection parameters);

    /// <summary>
    /// Sets the value of a parameter in an IDbCommand.
    /// </summary>
    /// <param name="cmd">The command whose parameter is to be set.</param>
    /// <param name="nParamId">Id of the parameter to set; ids are assigned to paramters in the order in which their descriptors appear in the parameter XML string.</param>
    /// <param name="value">Value to store in the parameter.</param>
    void SetCommandParameterValue(IDbCommand cmd, int nParamId, object value);
    /// <summary>
    /// Sets the value of a parameter in an IDbCommand.
    /// </summary>
    /// <param name="cmd">Command whose parameterr is to be set.</param>
    /// <param name="sParamName">Name of parameter to set.</param>
    /// <param name="value">Value to store in the parameter.</param>
    void SetCommandParameterValue(IDbCommand cmd, string sParamName, object value);


    /// <summary>
    /// Create a Procedure Descriptor from the passed Procedure definition sql.
    /// </summary>
    /// <param name="sProcDefSql">Sql text containing "CREATE PROCEDURE" sql.</param>
    /// <returns>A valid IProcedureDescriptor for the passed procedure definition SQL; NULL if no parameters are defined for the stored procedure.</returns>
    IProcedureDescriptor ParseProcedureDefinitionSql(string sProcDefSql);

    /// <summary>
    /// Create an IDbCommand instance from the passed ProcDescriptor.
    /// </summary>
    /// <param name="ProcDescriptor">Procedure Descriptor that describes a stored procedure.</param>
    /// <returns>A valid IDbCommand instance that wraps the passed Procedure descriptor; NULL if no ParameterDescriptors defined for ProcDescriptor.</returns>
    IDbCommand CreateProcedureCommand(IProcedureDescriptor ProcDescriptor);
    #endregion

    #region Creating Query commands - Database specific

    /// <summary>
    /// Creates an IDbCommand instance that contains a database-specific select command to return only the first n records. 
    /// </summary>
    /// <param name="sTable">Table to select from</param>
    /// <param name="sFieldList">Field list to select</param>
    /// <param name="sWhere">Where clause to apply to the query</param>
    /// <param name="sEndOfQuery">Order By or other query endings.</param>
    /// <param name="nCount">Count of records to limit by.</param>
    /// <returns>IDbCommand instance that implements the Top nCount logic for the database engine.</returns>
    IDbCommand CreateSelectTopNQueryCommand(string sTable, string sFieldList, string sWhere, string sEndOfQuery, int nCount);

    /// <summary>
    /// Creates an IDbCommand instance that contains a database-specific select command to return only the first n records.
    /// </summary>
    /// <param name="sSelectStatement">The select statement (including end of query clauses to refine selection) to use to create the command.</param>
    /// <param name="nCount">Number of records to which to limit the query.</param>
    /// <returns>IDbCommand instance that implements the Top nCount logic for the database engine.</returns>
    IDbCommand CreateSelectTopNQueryCommand(string sSelectStatement, int nCount);

    /// <summary>
    /// Creates an IDbCommand instance that contains a database-specific select command to return only the first n records.
    /// </summary>
    /// <param name="select">The IDbCommandn instance whose CommandText will be converted to a SELECT TOP nCount query.</param>
    /// <param name="nCount">Number of records to which the query will be limited.</param>
    /// <returns>IDbCommand instance that implements the Top nCount logic for the database engine.</returns>
    IDbCommand CreateSelectTopNQueryCommand(IDbCommand select, int nCount);
    #endregion

    #region DataAdapter methods
    /// <summary>
    /// The bool overloads choose whether insert, update and delete commands are generated as well
    /// as the select.
    /// </summary>
    IDbDataAdapter CreateDataAdapter(string sSelectSql);
    IDbDataAdapter CreateDataAdapter(string sSelectSql, bool bGenerateAllCommands);
    IDbDataAdapter CreateDataAdapter(IDbCommand SelectCmd);
    IDbDataAdapter CreateDataAdapter(IDbCommand SelectCmd, bool bGenerateAllCommands);

    /// <summary>
    /// Sets how many rows are sent per batch when the adapter updates the database.
    /// </summary>
    void SetDataAdapterUpdateBatchSize(IDbDataAdapter da, int batchSize);
    #endregion

    #region Properties and Methods
    /// <summary>
    /// The connection this object uses for every command it executes.
    /// </summary>
    IDbConnection Connection { get; }
    int ExecuteNonQuery(IDbCommand cmd);
    object ExecuteScalar(IDbCommand cmd);
    IDataReader ExecuteReader(IDbCommand cmd);
    DataSet FillDataSet(IDbDataAdapter adapter);
    /// <summary>
    /// Each adapter in the collection fills one table of a single DataSet.
    /// </summary>
    DataSet FillDataSet(DataAdapterCollection adapters);
    DataSet FillDataSet(IDbDataAdapter adapter, string sTable);
    /// <summary>
    /// The table names pair with the adapters by position.
    /// </summary>
    DataSet FillDataSet(DataAdapterCollection adapters, StringCollection tables);
    DataTable FillDataTable(IDbDataAdapter adapter);
    void UpdateDataSet(IDbDataAdapter adapter, DataSet ds);
    void UpdateDataSet(IDbDataAdapter adapter, string sTable, DataSet ds);
    void UpdateDataSet(DataAdapterCollection adapters, StringCollection tables, DataSet ds);
    void UpdateDataTable(IDbDataAdapter adapter, DataTable dt);
    void UpdateDataRows(IDbDataAdapter adapter, DataRow[] rows);

    /// <summary>
    /// String containing the IDb type and Database Version.
    /// </summary>
    string ResourceVersion { get; }

    /// <summary>
    /// Convert the passed DateTime to a database-specific DateTime string.
    /// </summary>
    /// <param name="dt">DateTime to convert.</param>
    /// <returns>Database-specific DateTime string.</returns>
    string ToDbDateTimeString(DateTime dt);

    /// <summary>
    /// Returns the current GMT date string.
    /// </summary>
    string CurrentGmtDateFunction { get; }
    /// <summary>
    /// Returns the current date string.
    /// </summary>
    string CurrentDateFunction { get; }

    /// <summary>
    /// Returns a date expression that represents the current date plus the specified number of days
    /// </summary>
    /// <param name="nDays">Number of days to add.</param>
    /// <returns>string containing database-specific date expression for current date plus nDays days.</returns>
    string CurrentDatePlusDays(int nDays);

    /// <summary>
    /// Returns a date expression that represents the current date plus the specified number of seconds
    /// </summary>
    /// <param name="nSeconds">Number of seconds to add to the current date.</param>
    /// <returns>string containing database-specific date expression for current date plus nSeconds seconds.</returns>
    string CurrentDatePlusSeconds(int nSeconds);

    /// <summary>
    /// Returns the minimum DateTime supported by the database engine.
    /// </summary>
    /// <returns>The minimum DateTime supported by the database engine.</returns>
    DateTime MinDateTime();
    /// <summary>
    /// Returns the maximum DateTime supported by the database engine.
    /// </summary>
    /// <returns>The maximum DateTime supported by the database engine.</returns>
    DateTime MaxDateTime();

    /// <summary>
    /// Returns the next number of the sequence named by sName.
    /// </summary>
    long GenerateUniqueSequenceNumber(string sName);

    /// <summary>
    /// Returns a string containing the name of a database data type for the passed IDB.DataType instance.
    /// </summary>
    /// <param name="type">IDB.DataType instance.</param>
    /// <returns>String containing database-specific name of data type.</returns>
    string GetDataType(DataType type);

    /// <summary>
    /// Tells whether an exception came from this database engine's provider.
    /// </summary>
    bool IsDbException(Exception ex);
    #endregion

    #region Transaction-related
    /// <summary>
    /// The current transaction, if one has been started. Commit and Rollback act on the transaction
    /// started by BeginTransaction.
    /// </summary>
    IDbTransaction Transaction { get; }
    IDbTransaction BeginTransaction();
    void CommitTransaction();
    void RollbackTransaction();
    #endregion

    #region Bulk/Batch Data Load methods and properties.
    /// <summary>
    /// Property to check whether the current Database supports bulk copy operations.
    /// </summary>
    bool CanBulkCopy { get; }
    /// <summary>
    /// Returns the number of rows copied. Check CanBulkCopy before calling. A timeout is given in
    /// seconds, and batchSize sets the rows sent per batch.
    /// </summary>
    long BulkCopy(string sDestinationTable, DataTable srcTable, int nTimeoutSec);
    long BulkCopy(string sDestinationTable, DataTable srcTable, int batchSize, int nTimeoutSec);
    long BulkCopy(string sDestinationTable, DataRowCollection rows, int nTimeoutSec);
    long BulkCopy(string sDestinationTable, DataRowCollection rows, int batchSize, int nTimeoutSec);
    long BulkCopy(string sDestinationTable, IDataReader reader, int nTimeoutSec);
    long BulkCopy(string sDestinationTable, IDataReader reader, int batchSize, int nTimeoutSec);
    #endregion

    /// <summary>
    /// RALLAVIO.Data database may support specific ParameterPrefix string for params to database-specific commands.
    /// </summary>
    string ParameterPrefix { get; }

  }
}
