/*
 * Implements a data-access layer over OLE DB for Microsoft Access files: it builds one
 * OleDbConnection from XML configuration and offers commands, adapters, fills, updates and SQL
 * fragments for date arithmetic. Initialize must run first, because it sets the connection string
 * and creates the shared connection that most methods use. The execute, fill and update helpers
 * open a closed connection for one call and close it again, but leave an already open connection
 * as it is, so a caller can keep one connection open across many calls. BeginTransaction stores a
 * transaction that commands created afterwards join, until a commit or rollback clears it.
 * OleDbException is rethrown as DataException with the original as inner exception.
 */
using System;
using System.Collections.Specialized;
using System.Xml;
using System.Data;
using System.Data.OleDb;

using RALLAVIO.Common;
using RALLAVIO.Configuration;

namespace RALLAVIO.Data.MicrosoftAccessDatabase
{
	// ==============================================================
	public class Database: 
		IDbInitializer,
		IDb,
		IConfigurationObject
	{
		// --------------------------------------------------------------
		public Database()
		{
			// All fields stay null until Initialize runs; m_trans keeps its default null until
			// BeginTransaction sets it.
			m_sId = null;
			m_sConnectionString = null;	
			m_conn = null;
		}
		/// <summary>
		/// Parameter names get this prefix; SetCommandParameterValue and CreateQueryCommand add the
		/// same "@" literally, so the three must agree.
		/// </summary>
		protected const string parameter_prefix = "@" ;
		protected string m_sId;
		protected string m_sConnectionString;
		/// <summary>
		/// The single shared connection, created by Initialize and not opened there; commands built
		/// from SQL text use it.
		/// </summary>
		protected OleDbConnection m_conn;
		/// <summary>
		/// Null whenever no transaction is active; CommitTransaction and RollbackTransaction set it
		/// back to null.
		/// </summary>
		protected OleDbTransaction m_trans;

		// --------------------------------------------------------------
		public string ResourceVersion
		{
			get
			{
				return "ms_access_db";
			}
		}
		// --------------------------------------------------------------
		public void Initialize(XmlElement configuration_section)
		{
			XmlConfig config = new XmlConfig(configuration_section);

			// The id is read from the id attribute of the configuration section's parent element,
			// and becomes empty when that attribute is absent.
			m_sId = config.GetString("parent::*/@id", string.Empty);
			NameValuePair[] parameters = config.GetNameValuePairs("connection_string/parameter");

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Each parameter becomes "name=value;", so pairs Provider=P and Data Source=D give
			// "Provider=P;Data Source=D;". With no parameters the string is empty.
			for (int n = 0; n < parameters.Length; ++n)
			{
				string sName = parameters[n].Name;
				string sValue = parameters[n].Value;
				sb.AppendFormat("{0}={1};", sName, sValue);
			}
			m_sConnectionString = sb.ToString();
			// The connection is only created here; opening is left to the execute, fill and update
			// helpers or to the caller.
			m_conn = new OleDbConnection(m_sConnectionString);
		}

		// --------------------------------------------------------------
		public IDataReader ExecuteReader(IDbCommand cmd)
		{
			try
			{
				// Only the command's own connection is checked and opened, not m_conn, so a
				// command bound to another connection works with that one.
				if (cmd.Connection != null)
				{
					if (cmd.Connection.State != System.Data.ConnectionState.Open)
					{
						cmd.Connection.Open();
					}
					// The connection is not closed here even when it was opened above, because the
					// returned reader reads through it.
					return cmd.ExecuteReader();
				}
				else
				{
					throw new ArgumentException("Connection not set");
				}
			}
			catch (OleDbException ex)
			{
				// Only OleDbException is wrapped; the ArgumentException for a missing connection
				// passes through unchanged.
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public object ExecuteScalar(IDbCommand cmd)
		{
			try
			{
				if (cmd.Connection != null)
				{
					// A connection closed on entry is opened just for this call and closed in
					// finally even when the query throws; one already open, such as during a
					// transaction, is left open.
					if (cmd.Connection.State != System.Data.ConnectionState.Open)
					{
						try
						{
							cmd.Connection.Open();
							return cmd.ExecuteScalar();
						}
						finally
						{
							cmd.Connection.Close();
						}
					}
					else  // already opened
					{
						return cmd.ExecuteScalar();
					}
				}
				else
				{
					throw new ArgumentException("Connection not set");
				}
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public IDbConnection Connection
		{
			get
			{
				// Before Initialize has run there is no connection, so the property throws instead
				// of returning null.
				if (m_conn == null)
				{
					throw new ArgumentException("Connection not set");
				}
				return m_conn;
			}
		}
		// --------------------------------------------------------------
		public int ExecuteNonQuery(IDbCommand cmd)
		{
			try
			{
				if (cmd.Connection != null)
				{
					// Same open-then-close rule as ExecuteScalar: a closed connection is closed
					// again after the statement, and an open one stays open.
					if (cmd.Connection.State != System.Data.ConnectionState.Open)
					{
						try
						{
							cmd.Connection.Open();
							return cmd.ExecuteNonQuery();
						}
						finally
						{
							cmd.Connection.Close();
						}
					}
					else  // already opened
					{
						return cmd.ExecuteNonQuery();
					}
				}
				else
				{
					throw new ArgumentException("Connection not set");
				}
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}
		// --------------------------------------------------------------
		public IDbCommand CreateSelectTopNQueryCommand(IDbCommand select, int nCount)
		{
			// The caller's select is wrapped as a derived table. With nCount 10 this gives "SELECT
			// TOP 10 * FROM (<select>) ". The command joins the current transaction, if there is
			// one, and takes copies of the select's parameters.
			string stmt = String.Format("SELECT TOP {1} * FROM ({0}) ", select.CommandText, nCount);
			// The new command keeps the select's connection, cast to OleDbConnection, which is
			// null if the select belongs to another provider.
			OleDbCommand cmd = new OleDbCommand(stmt, select.Connection as OleDbConnection, m_trans);
			foreach (OleDbParameter p in select.Parameters)
				cmd.Parameters.Add((OleDbParameter)((ICloneable)p).Clone());
			return cmd;
		}

		// --------------------------------------------------------------
		public IDbCommand CreateSelectTopNQueryCommand(string sSelectStatement, int nCount)
		{
			// Same wrapping as the command overload, e.g. "SELECT TOP 5 * FROM (select id from t)
			// ", but bound to m_conn with no parameters.
			string stmt = String.Format("SELECT TOP {1} * FROM ({0}) ", sSelectStatement, nCount);
			return new OleDbCommand(stmt, m_conn, m_trans);
		}

		// --------------------------------------------------------------
		public IDbCommand CreateSelectTopNQueryCommand(
			string sTable, string sFieldList, string sWhere, string sEndOfQuery, int nCount)
		{
			// A null, empty or blank sWhere leaves out the WHERE clause. A null sEndOfQuery adds
			// nothing.
			string sQuery = String.Format(
				(sWhere != null && sWhere.Trim() != string.Empty) ? "SELECT TOP {3} {0} FROM {1} WHERE {2}  " : "SELECT TOP {3} {0} FROM {1} ",
				sFieldList,
				sTable,
				sWhere,
				nCount);
			// For example table "orders", fields "id, name", where "x > 1", end "ORDER BY id" and
			// count 5 give "SELECT TOP 5 id, name FROM orders WHERE x > 1  ORDER BY id".
			if (sEndOfQuery != null)
			{
				sQuery += sEndOfQuery;
			}
			return new OleDbCommand(sQuery, m_conn, m_trans);
		}

		// --------------------------------------------------------------
		public void SetCommandParameterValue(IDbCommand cmd, int nParamId, object value)
		{
			// The parameter is looked up by position and cast to OleDbParameter, so a command from
			// another provider throws here.
			OleDbParameter param = (OleDbParameter)cmd.Parameters[nParamId];
			param.Value = value;
		}
		// --------------------------------------------------------------
		public void SetCommandParameterValue(IDbCommand cmd, string sParamName, object value)
		{
			// The caller passes the name without prefix; "@" is added to match the names
			// CreateQueryCommand gives its parameters, e.g. "id" finds "@id".
			OleDbParameter param = (OleDbParameter)cmd.Parameters["@" + sParamName];
			param.Value = value;
		}

		// --------------------------------------------------------------
		public IDbDataAdapter CreateDataAdapter(IDbCommand SelectCmd, bool bGenerateAllCommands)
		{
			OleDbDataAdapter da = new OleDbDataAdapter(SelectCmd as OleDbCommand);
			if (bGenerateAllCommands)
			{
				// A command builder is attached only when all commands are wanted; it stays linked
				// to the adapter, which then builds insert, update and delete commands from the
				// select during Update.
				if (SelectCmd.Connection.State != System.Data.ConnectionState.Open)
				{
					// A closed connection is opened only around the builder's creation and closed
					// again; an open one is left open.
					try
					{
						SelectCmd.Connection.Open();
						OleDbCommandBuilder cmdBuilder = new OleDbCommandBuilder(da);
					}
					finally
					{
						SelectCmd.Connection.Close();
					}
				}
				else  // already opened
				{
					OleDbCommandBuilder cmdBuilder = new OleDbCommandBuilder(da);
				}
			}
			return da;
		}

		// --------------------------------------------------------------
		public IDbDataAdapter CreateDataAdapter(IDbCommand SelectCmd)
		{
			// No command builder is attached, so only the select command is set on this adapter.
			return new OleDbDataAdapter(SelectCmd as OleDbCommand);
		}

		// --------------------------------------------------------------
		public IDbDataAdapter CreateDataAdapter(string sSelectSql, bool bGenerateAllCommands)
		{
			// The command is bound to m_conn and joins the current transaction, if there is one.
			OleDbCommand cmd = new OleDbCommand(sSelectSql, m_conn, m_trans);
			return CreateDataAdapter(cmd, bGenerateAllCommands);
		}

		// --------------------------------------------------------------
		public IDbDataAdapter CreateDataAdapter(string sSelectSql)
		{
			OleDbCommand cmd = new OleDbCommand(sSelectSql, m_conn, m_trans);
			return CreateDataAdapter(cmd);
		}

		// --------------------------------------------------------------
		public void SetDataAdapterUpdateBatchSize(IDbDataAdapter da, int batchSize)
		{
		}
		
		// --------------------------------------------------------------
		public DataSet FillDataSet(DataAdapterCollection adapters)
		{
			try
			{
				// Create and fill objects that will be put in the DataSet
				DataSet ds = new DataSet();
                // The state of m_conn decides the opening, not the adapters' own connections, so
                // this helps only adapters built on m_conn.
                if (m_conn.State != System.Data.ConnectionState.Open)
                {
                    try
                    {
                        m_conn.Open();
						// With m_conn opened once here, all adapters fill over the same open
						// connection, which is closed in finally after the last one or on error.
						foreach(OleDbDataAdapter da in adapters)
						{
							da.Fill(ds);
						}
                    }
                    finally
                    {
                        m_conn.Close();
                    }
                }
                else  // already opened
                {
					foreach(OleDbDataAdapter da in adapters)
					{
						da.Fill(ds);
					}
                }
				return ds;
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public DataSet FillDataSet(IDbDataAdapter adapter)
		{
			try
			{
				// Create and fill objects that will be put in the DataSet
				DataSet ds = new DataSet();
				// The connection is not managed here; the adapter's Fill opens a closed connection
				// itself and closes it afterwards.
				adapter.Fill(ds);

				return ds;
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public DataSet FillDataSet(DataAdapterCollection adapters, StringCollection tables)
		{
			try
			{
				// Create and fill objects that will be put in the DataSet
				DataSet ds = new DataSet();
                if (m_conn.State != System.Data.ConnectionState.Open)
                {
                    try
                    {
                        m_conn.Open();
						// Adapters and table names pair by position and the shorter list sets the
						// count, so 3 adapters with 2 names run only 2 fills, and adapters[2] is
						// skipped.
						for(int n = 0; n < Math.Min(adapters.Count, tables.Count); ++n)
						{
							OleDbDataAdapter da = (OleDbDataAdapter)adapters[n];
							// Each adapter fills the DataSet table named by the matching entry,
							// creating it when the DataSet has none by that name.
							da.Fill(ds, tables[n]);
						}
                    }
                    finally
                    {
                        m_conn.Close();
                    }
                }
                else  // already opened
                {
					for(int n = 0; n < Math.Min(adapters.Count, tables.Count); ++n)
					{
						OleDbDataAdapter da = (OleDbDataAdapter)adapters[n];
						da.Fill(ds, tables[n]);
					}
                }
				return ds;
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public DataSet FillDataSet(IDbDataAdapter adapter, string sTable)
		{
			try
			{
				// Create and fill objects that will be put in the DataSet
				DataSet ds = new DataSet();

				OleDbDataAdapter da = (OleDbDataAdapter)adapter;
				// The cast requires an OleDbDataAdapter; any other adapter throws
				// InvalidCastException, which the catch does not wrap.
				da.Fill(ds, sTable);

				return ds;
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public DataTable FillDataTable(IDbDataAdapter adapter)
		{
			try
			{
				// Create and fill objects that will be put in the DataSet
				DataTable dt = new DataTable();
				OleDbDataAdapter da = (OleDbDataAdapter)adapter;
				// A single table is filled instead of a DataSet, so no table name is involved.
				da.Fill(dt);
				return dt;
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public void UpdateDataSet(IDbDataAdapter adapter, DataSet ds)
		{
			try
			{
				// The adapter needs insert, update or delete commands for the changed rows, e.g.
				// from CreateDataAdapter with bGenerateAllCommands set.
				adapter.Update(ds);
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public void UpdateDataSet(DataAdapterCollection adapters, StringCollection tables, DataSet ds)
		{
			try
			{
                if (m_conn.State != System.Data.ConnectionState.Open)
                {
                    try
                    {
                        m_conn.Open();
						// Tables are updated in list order, pairing adapters[n] with tables[n] as
						// in FillDataSet; the shorter list sets the count.
						for(int n = 0; n < Math.Min(adapters.Count, tables.Count); ++n)
						{
							OleDbDataAdapter da = (OleDbDataAdapter)adapters[n];
							da.Update(ds, tables[n]);
						}
                    }
                    finally
                    {
                        m_conn.Close();
                    }
                }
                else  // already opened
                {
					for(int n = 0; n < Math.Min(adapters.Count, tables.Count); ++n)
					{
						OleDbDataAdapter da = (OleDbDataAdapter)adapters[n];
						da.Update(ds, tables[n]);
					}
                }
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public void UpdateDataSet(IDbDataAdapter adapter, string sTable, DataSet ds)
		{
			try
			{
				OleDbDataAdapter da = (OleDbDataAdapter)adapter;
				// Only changes in the DataSet table named sTable are sent to the database.
				da.Update(ds, sTable);
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public void UpdateDataTable(IDbDataAdapter adapter, DataTable dt)
		{
			try
			{
				OleDbDataAdapter da = (OleDbDataAdapter)adapter;
				da.Update(dt);
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}

		// --------------------------------------------------------------
		public void UpdateDataRows(IDbDataAdapter adapter, System.Data.DataRow[] rows)
		{
			try
			{
				OleDbDataAdapter da = (OleDbDataAdapter)adapter;
				// Only the rows given are sent, each according to its RowState.
				da.Update(rows);
			}
			catch (OleDbException ex)
			{
				throw new System.Data.DataException(ex.Message, ex);
			}
		}
		// --------------------------------------------------------------
		protected string[] GetParamNames(IDbParameter[] parameters)
		{
			// One name per parameter, in the same order, so that String.Format in
			// CreateQueryCommand fills placeholder {n} with the name of parameters[n].
			string[] sParamNameArr = new string[parameters.Length];
			for (int n = 0; n < parameters.Length; ++n)
			{
				if (parameters[n].IsDirectSqlExpression)
				{
					// A direct SQL expression is written into the SQL text as its value's string,
					// e.g. a value "Now()" puts Now() itself into the query.
					sParamNameArr[n] = ((IDataParameter)parameters[n]).Value.ToString();
				}
				else
				{
					// Other parameters appear in the SQL as "@" followed by the parameter's
					// ToString text.
					sParamNameArr[n] = "@" + parameters[n].ToString();
				}

			}
			return sParamNameArr;
		}

		// --------------------------------------------------------------
		public IDbCommand CreateQueryCommand(string sSqlTemplate, params IDbParameter[] parameters)
		{
			// The string array fills the template's placeholders in order; a placeholder number at
			// or above the parameter count makes String.Format throw FormatException.
			string sQuery = String.Format(sSqlTemplate, GetParamNames(parameters));
			OleDbCommand cmd = new OleDbCommand(sQuery, m_conn, m_trans);
			cmd.CommandType = System.Data.CommandType.Text;
			// Each element is cast to ParamDescriptor, so any other IDbParameter implementation
			// throws InvalidCastException here.
			foreach (ParamDescriptor param in parameters)
			{
				// Direct SQL expressions are already in the text and get no OleDbParameter, so the
				// command can have fewer parameters than were passed.
				if (!param.IsDirectSqlExpression)
				{
					OleDbParameter p = new OleDbParameter();
					p.ParameterName = "@" + param.ParameterName;
					// The library's DataType is mapped to an OleDbType; an unmapped type throws
					// ArgumentException before the command is returned.
					p.OleDbType = DataTypeToMicrosoftAccessDbType(param.DataType);
					p.Size = param.Size;
					// The source column is the DataTable column name, without the "@" prefix.
					p.SourceColumn = param.SourceColumn;
					p.Direction = param.Direction;
					p.Precision = param.Precision;
					p.Scale = param.Scale;
					p.SourceVersion = param.SourceVersion;
					p.Value = param.Value;
					cmd.Parameters.Add(p);
				}
			}
			return cmd;
		}

		// --------------------------------------------------------------
		public IDbCommand CreateQueryCommand(string sSqlTemplate, ParamDescriptorCollection parameters)
		{
			// The collection is copied into an array so that the params overload does the actual
			// work.
			ParamDescriptor[] arr = new ParamDescriptor[parameters.Count];
			for (int n = 0; n < arr.Length; ++n)
			{
				arr[n] = (ParamDescriptor)parameters[n];
			}
			return CreateQueryCommand(sSqlTemplate, arr);
		}

		// --------------------------------------------------------------
		public IDbCommand CreateQueryCommand(string sSqlTemplate, string sParamDescriptorXml, params object[] values)
		{
			ParamDescriptorCollection parameters = new ParamDescriptorCollection(sParamDescriptorXml);
			// Values pair with descriptors by position; fewer values than descriptors throws
			// IndexOutOfRangeException, and extra values are ignored.
			for (int n = 0; n < parameters.Count; ++n)
			{
				parameters[n].Value = values[n];
			}
			return CreateQueryCommand(sSqlTemplate, parameters);
		}

		// --------------------------------------------------------------
		public IDbCommand CreateQueryCommand(string sSql)
		{
			// Like the templated overloads, this command is given the current transaction.
			return new OleDbCommand(sSql, m_conn, m_trans);
		}

		// --------------------------------------------------------------
		public IProcedureDescriptor ParseProcedureDefinitionSql(string sProcDefSql)
		{
			IProcedureDescriptor descriptor = null;

			int nCreate;
			int nOpenBracket;
			int nCloseBracket;
			bool bIsProc = true;

			// The search ignores case, and nCreate is moved to just past the keyword, where the
			// name begins. "procedure" is tried first, so a text containing both words is read as
			// a procedure.
			nCreate = sProcDefSql.ToLower().IndexOf("procedure");
			if(nCreate >= 0)
			{
				nCreate += "procedure".Length;
			}
			else
			{
				bIsProc = false;
				nCreate = sProcDefSql.ToLower().IndexOf("function");
				if(nCreate >= 0)
				{
					nCreate += "function".Length;
				}
			}

			// The list ends at the ")" that closes the first "(", past any "name(size)" inside.
			nOpenBracket = sProcDefSql.IndexOf("(");
			nCloseBracket = ProcedureDescriptor.FindParameterListEnd(sProcDefSql, nOpenBracket);

			// The text is refused when no keyword or bracket is found, or when the keyword comes
			// after "(" or the list end comes before it.
			if(nCreate == -1 || nOpenBracket == -1 || nCloseBracket == -1
				|| nCreate > nOpenBracket || nCloseBracket < nOpenBracket)
			{
				throw new System.ArgumentException("Invalid OleDb procedure / function definition format", sProcDefSql);
			}

			descriptor = new ProcedureDescriptor();
			// The name is the trimmed text between the keyword and "(", e.g. "create procedure
			// \"Foo\" (a text)" gives Foo once quotes are removed.
			descriptor.ProcedureName = sProcDefSql.Substring(nCreate, nOpenBracket - nCreate).Trim();
			// remove quotes if any
			descriptor.ProcedureName = descriptor.ProcedureName.Replace("\"", "");
			// else if the procedure name has space... it'll fail

			string sParams = sProcDefSql.Substring(nOpenBracket+1, nCloseBracket - nOpenBracket - 1).Trim();
			// An empty list "()" leaves the descriptor's parameter collection as
			// ProcedureDescriptor created it.
			if(sParams.Length > 0)
			{
				descriptor.ParameterDescriptors = ParseParams(sParams);
			}
			if(!bIsProc)
			{
				// Only functions get a return parameter, read from the text after the closing
				// bracket and added at the end of the list.
				AddReturnParam(descriptor.ParameterDescriptors, sProcDefSql, nCloseBracket);
			}

			return descriptor;
		}
		// --------------------------------------------------------------
		protected void AddReturnParam(ParamDescriptorCollection parameters, string sProcDefSql, int nCloseBracket)
		{
			ParamDescriptor param = new ParamDescriptor();
			param.ParameterName = "return";
			param.Direction = ParameterDirection.ReturnValue;
			// The text after the list must start with "return", compared with case, so "RETURN
			// text" throws.
			string sReturn = sProcDefSql.Substring(nCloseBracket + 1).Trim();
			if(!sReturn.StartsWith("return"))
			{
				throw new ArgumentException("Return type must be specified for a function", sProcDefSql);
			}
			sReturn = sReturn.Substring("return".Length).Trim();
			// Only the first word after "return" is the type, e.g. "return text as ..." gives
			// text, which maps to UnicodeString with size 2000.
			int nSpace = sReturn.IndexOf(" ");
			if(nSpace != -1)
			{
				sReturn = sReturn.Substring(0, nSpace).Trim();
			}
			param.DataType = GetParamType(sReturn);
			if (param.DataType == DataType.AnsiString || 
				param.DataType == DataType.UnicodeString)
			{
				param.Size = 2000;
			}

			parameters.Add(param);
		}
		// --------------------------------------------------------------
		protected ParamDescriptorCollection ParseParams(string sParams)
		{
			ParamDescriptorCollection parameters = new ParamDescriptorCollection();
			// The parser's keys are taken as parameter names, possibly with a size in brackets,
			// and its values as the words after them.
			DelimitedParamString parser = new DelimitedParamString(sParams, ',', ' ');
			foreach (string sKey in parser.Params.Keys)
			{
				ParamDescriptor param = new ParamDescriptor();

				int nOpenBracket = sKey.IndexOf("(");
				if(nOpenBracket < 0)
				{
					param.ParameterName = sKey;
				}
				else
				{
					// For a key "name(50)" the name is "name"; the remainder "50)" loses its last
					// character, giving 50. A size that is not a number makes Convert.ToInt32
					// throw.
					param.ParameterName = sKey.Substring(0, nOpenBracket);
					string sSize = sKey.Substring(nOpenBracket + 1);	// skip bracket
					sSize = sSize.Substring(0, sSize.Length - 1).Trim();	// skip close bracket
					param.Size = Convert.ToInt32(sSize);
				}
				string[] sArr = ((string)parser.Params[sKey]).Split(new char[]{' ', '\t', '\n'});
				// The word count sets the direction: one word is an input, two words an output.
				// Any other count sets neither direction nor type, leaving ParamDescriptor's
				// starting values.
				if (sArr.Length == 1)
				{
					param.Direction = ParameterDirection.Input;
					param.DataType = GetParamType(sArr[0]);
					if(param.Size == 0 && 
						(param.DataType == DataType.AnsiString || 
						 param.DataType == DataType.UnicodeString))
					{
						// String parameters with no bracketed size get 2000 so that they have a
						// usable length.
						param.Size = 2000;
					}
				}
				else if (sArr.Length == 2)
				{
					param.Direction = ParameterDirection.Output;
					param.DataType = GetParamType(sArr[0]);
					if(param.Size == 0 && 
						(param.DataType == DataType.AnsiString || 
						 param.DataType == DataType.UnicodeString))
					{
						param.Size = 2000;
					}
				}
				parameters.Add(param);
			}
			return parameters;
		}

		// --------------------------------------------------------------
		public IDbCommand CreateProcedureCommand(IProcedureDescriptor ProcDescriptor)
		{
			// Each procedure overload throws unconditionally, so ParseProcedureDefinitionSql
			// yields descriptors that no command here accepts.
			throw new Exception("Stored Procedures are not implemented for MS Access Database");
		}
		// --------------------------------------------------------------
		public IDbCommand CreateProcedureCommand(string sProcName, params IDbParameter[] parameters)
		{
			throw new Exception("Stored Procedures are not implemented for MS Access Database");
		}

		// --------------------------------------------------------------
		public IDbCommand CreateProcedureCommand(string sProcName, ParamDescriptorCollection parameters)
		{
			throw new Exception("Stored Procedures are not implemented for MS Access Database");
		}

		// --------------------------------------------------------------
		public IDbCommand CreateProcedureCommand(string sProcName, string sParamDescriptorXml, params object[] values)
		{
			throw new Exception("Stored Procedures are not implemented for MS Access Database");
		}

		// --------------------------------------------------------------
		public string ToDbDateTimeString(DateTime dt)
		{
			// The invariant culture keeps the digits and separators independent of the machine's
			// locale; the "#" around the value is the Access date literal form.
			return string.Format("#{0}#", dt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
		}
		// --------------------------------------------------------------
		public string CurrentGmtDateFunction
		{
			get
			{
				// The engine has no GMT function, so the current GMT time goes in as a literal.
				return ToDbDateTimeString(DateTime.UtcNow);
			}
		}
		// --------------------------------------------------------------
		public string CurrentDateFunction
		{
			get
			{
				// Returned as SQL text to put into a query, evaluated by the database rather than
				// in .NET.
				return "Now()";
			}
		}
		// --------------------------------------------------------------
		public string CurrentDatePlusDays(int nDays)
		{
			// The day count becomes part of the SQL text, e.g. -3 gives "DateAdd('d', -3, Now())".
			return string.Format("DateAdd('d', {0}, Now())", nDays);
		}
		// --------------------------------------------------------------
		public string CurrentDatePlusSeconds(int nSeconds)
		{
			// Same form as CurrentDatePlusDays with the 's' interval, e.g. 90 gives "DateAdd('s',
			// 90, Now())".
			return string.Format("DateAdd('s', {0}, Now())", nSeconds);
		}
		// --------------------------------------------------------------
		public long GenerateUniqueSequenceNumber(string sName)
		{
			long nResult = 0;

			// m_conn is opened once so that the insert, select and delete in the helper share one
			// open connection, since ExecuteNonQuery and ExecuteScalar leave an open connection
			// open.
			if (m_conn.State != System.Data.ConnectionState.Open)
			{
				try
				{
					m_conn.Open();
					nResult = CreateUniqueSequenceNumberInternal(sName);
				}
				finally
				{
					m_conn.Close();
				}
			}
			else  // already opened
			{
				return CreateUniqueSequenceNumberInternal(sName);
			}

			return nResult;
		}

		// --------------------------------------------------------------
		public DateTime MinDateTime()
		{
			return new DateTime(1900, 1, 1);
		}

		// --------------------------------------------------------------
		public DateTime MaxDateTime()
		{
			return DateTime.MaxValue;
		}

		// --------------------------------------------------------------
		protected long CreateUniqueSequenceNumberInternal(string sName)
		{
			// A new GUID in "N" format, 32 hex digits with no dashes, marks the inserted row so
			// that the select can find exactly that row.
			string sUniqueString = System.Guid.NewGuid().ToString("N");
			string sSql = string.Format(
				"insert into {1} (guid_string) values('{0}')", 
				sUniqueString, sName);
			// The table named by sName needs a guid_string column and an id column that the
			// database fills on insert.
			IDbCommand cmd = CreateQueryCommand(sSql);
			int nInserted = ExecuteNonQuery(cmd);

			sSql = string.Format(
				"select id from {1} where guid_string='{0}' ", 
				sUniqueString, sName);
			cmd = CreateQueryCommand(sSql);
			// The id the database gave the marked row is the result; the row is then deleted, so
			// the table does not keep these rows.
			object id = ExecuteScalar(cmd);
			long nResult = Convert.ToInt64(id);
		
			sSql = string.Format("delete from {1} where guid_string='{0}'", 
				sUniqueString, sName);
			cmd = CreateQueryCommand(sSql);
			nInserted = ExecuteNonQuery(cmd);

			return nResult;
		}

		// --------------------------------------------------------------
		protected DataType GetParamType(string sSqlType)
		{
			DataType t;

			// Access type names are matched ignoring case; any name not listed throws, e.g. "date"
			// is not accepted.
			if (sSqlType.ToLower() == "text")
			{
				t = DataType.UnicodeString;
			}
			else if (sSqlType.ToLower() == "memo")
			{
				t = DataType.UnicodeText;
			}
			else if (sSqlType.ToLower() == "number")
			{
				t = DataType.Double;
			}
			else if (sSqlType.ToLower() == "currency")
			{
				t = DataType.UnicodeString;
			}
			else if (sSqlType.ToLower() == "autonumber")
			{
				t = DataType.Int;
			}
			else if (sSqlType.ToLower() == "yes/no")
			{
				t = DataType.Boolean;
			}
			else if (sSqlType.ToLower() == "hyperlink")
			{
				t = DataType.UnicodeString;
			}
			else
			{
				throw new Exception("Unsupported data type: " + sSqlType);
			}
			return t;
		}
        // --------------------------------------------------------------
        /// <summary>
        /// return SQL data type name ( without size limitations )
        /// </summary>
        /// <param name="type">standard RALLAVIO.Data data type</param>
        /// <returns>SQL data type name</returns>
        public string GetDataType(DataType type)
        {
            OleDbType dt = DataTypeToMicrosoftAccessDbType(type);
            // Recordset maps to Variant, which has no type name here, so the result is an empty
            // string; other types give the OleDbType name, e.g. UnicodeString gives "VarWChar".
            if (dt == OleDbType.Variant) return string.Empty;
            return dt.ToString();
        }
		// --------------------------------------------------------------
		public bool IsDbException(Exception ex)
		{
			// Only OleDbException and its subclasses count; the DataException wrappers thrown by
			// this class return false.
			if(ex is OleDbException)
			{
				return true;
			}
			return false;
		}
		// --------------------------------------------------------------
		protected OleDbType DataTypeToMicrosoftAccessDbType(DataType type)
		{
			switch (type)
			{
				case DataType.AnsiStringFixedLength:
					return OleDbType.Char;
				case DataType.UnicodeStringFixedLength:
					return OleDbType.WChar;
				case DataType.AnsiString:
					return OleDbType.VarChar;
				case DataType.UnicodeString:
					return OleDbType.VarWChar;
				case DataType.Char:
					return OleDbType.Char;
				case DataType.UnicodeChar:
					return OleDbType.WChar;
				case DataType.Text:
					return OleDbType.LongVarChar;
				case DataType.UnicodeText:
					return OleDbType.LongVarWChar;
				case DataType.UniqueIdentifier:
					return OleDbType.Guid;
				case DataType.Binary:
					return OleDbType.Binary;
				case DataType.Boolean:
					return OleDbType.Boolean;
				case DataType.Byte:
					return OleDbType.TinyInt;
				case DataType.DateTime:
					// The engine refuses a DBTimeStamp with milliseconds; Date is its own date type.
					return OleDbType.Date;
				case DataType.Double:
					return OleDbType.Double;
				case DataType.Decimal:
					return OleDbType.Decimal;
				case DataType.Int:
					return OleDbType.Integer;
				case DataType.Long:
					return OleDbType.BigInt;
				case DataType.Recordset:
					return OleDbType.Variant;
				default:
					// Any DataType without a case throws, so every caller of this mapping must
					// handle ArgumentException.
					throw new ArgumentException("Unsupported data type", type.ToString());
			}
		}
		// --------------------------------------------------------------
		protected OleDbType MapDbType(string sDataType)
		{
			// The name is parsed ignoring case, e.g. "unicodestring" gives VarWChar; a name not in
			// DataType makes Enum.Parse throw ArgumentException.
			DataType t = (DataType)Enum.Parse(typeof(DataType), sDataType, true);
			return DataTypeToMicrosoftAccessDbType(t);
		}
		// --------------------------------------------------------------
		public IDbTransaction BeginTransaction()
		{
			// Only one transaction at a time is allowed; a second begin before commit or rollback
			// throws.
			if(m_trans != null)
			{
				throw new System.Data.DataException("Transaction already began");
			}
			if(m_conn == null)
			{
				throw new System.Data.DataException("Connection must exist before transaction is created");
			}
			// The connection is not opened here; the caller must open Connection first and keep it
			// open until commit or rollback.
			if(m_conn.State != System.Data.ConnectionState.Open)
			{
				throw new System.Data.DataException("Connection must be open before transaction is created");
			}
			// Commands created from now on receive this transaction through their constructors;
			// commands created earlier do not join it.
			m_trans = m_conn.BeginTransaction();
			return m_trans;
		}

		// --------------------------------------------------------------
		public void CommitTransaction()
		{
			if(m_trans == null)
			{
				throw new System.Data.DataException("Transaction does not exist");
			}
			m_trans.Commit();
			// Clearing the field lets a new transaction begin and stops later commands from being
			// given the finished one.
			m_trans = null;
		}

		// --------------------------------------------------------------
		public void RollbackTransaction()
		{
			if(m_trans == null)
			{
				throw new System.Data.DataException("Transaction does not exist");
			}
			m_trans.Rollback();
			m_trans = null;
		}

		// --------------------------------------------------------------
		public IDbTransaction Transaction
		{
			get
			{
				return m_trans;
			}
		}
		// --------------------------------------------------------------
		public void Dispose()
		{
			if(m_conn != null)
			{
				if(m_conn.State == System.Data.ConnectionState.Open)
				{
					// A pending transaction is rolled back only while the connection is open, then
					// the connection is closed.
					if(m_trans != null)	// rollback transaction if any
					{
						m_trans.Rollback();
					}
				}	
				m_conn.Close();
			}
		}

		// --------------------------------------------------------------
		public RALLAVIO.Configuration.IConfigurationView GetView(bool bEditable)
		{
			return null;
		}
		// --------------------------------------------------------------
		public string Id
		{
			get
			{
				return m_sId;
			}
			set
			{
				m_sId = value;
			}
		}
		// --------------------------------------------------------------
		public XmlElement GetConfigurationSection(RALLAVIO.Configuration.IConfigurationObjectFactory config_factory)
		{
			XmlElement config_section = config_factory.GetEmptyConfigurationSectionElement();
			XmlDocument doc = config_section.OwnerDocument;

			XmlElement conn_str_element = doc.CreateElement(@"connection_string");
			config_section.AppendChild(conn_str_element);

			// The connection string is split back into pairs; pieces without "=", such as the
			// empty piece after the final ";", are skipped.
			string[] pairs = m_sConnectionString.Split(';');
			foreach (string sPair in pairs)
			{
				// The split stops at the first "=", so a value that contains "=" stays whole.
				string[] param_value = sPair.Split(new char[]{'='}, 2);
				if (param_value.Length == 2)
				{
					XmlElement param_element = doc.CreateElement(@"parameter");
					conn_str_element.AppendChild(param_element);
					param_element.SetAttribute("name", param_value[0].Trim());
					param_element.InnerText = RALLAVIO.Configuration.XmlConfig.CDataXml(param_value[1].Trim());
				}
			}
			return config_section;
		}

		// --------------------------------------------------------------
		public bool CanBulkCopy
		{
			get
			{
                // Every BulkCopy overload throws, so callers should check this first.
                return false;
			}
		}
		// --------------------------------------------------------------
		public long BulkCopy(
			string sDestinationTable,
			DataTable srcTable,
			int nTimeoutSec)
		{
			throw new System.Data.DataException("Bulk Copy is not implemented for OleDb Data Provider");
		}
		// --------------------------------------------------------------
		public long BulkCopy(
			string sDestinationTable,
			DataTable srcTable,
			int batchSize, 
			int nTimeoutSec)
		{
			throw new System.Data.DataException("Bulk Copy is not implemented for OleDb Data Provider");
		}
		// --------------------------------------------------------------
		public long BulkCopy(
			string sDestinationTable,
			DataRowCollection rows,
			int nTimeoutSec)
		{
			throw new System.Data.DataException("Bulk Copy is not implemented for OleDb Data Provider");
		}
		// --------------------------------------------------------------
		public long BulkCopy(
			string sDestinationTable,
			DataRowCollection rows,
			int batchSize, 
			int nTimeoutSec)
		{
			throw new System.Data.DataException("Bulk Copy is not implemented for OleDb Data Provider");
		}
		// --------------------------------------------------------------
		public long BulkCopy(
			string sDestinationTable,
			IDataReader reader,
			int nTimeoutSec)
		{
			throw new System.Data.DataException("Bulk Copy is not implemented for OleDb Data Provider");
		}
		// --------------------------------------------------------------
		public long BulkCopy(
			string sDestinationTable,
			IDataReader reader,
			int batchSize, 
			int nTimeoutSec)
		{
			throw new System.Data.DataException("Bulk Copy is not implemented for OleDb Data Provider");
		}

        // --------------------------------------------------------------
        public string ParameterPrefix
        {
          get
          {
            // Callers get the same "@" that this class puts in front of every parameter name.
            return parameter_prefix;
          }
        }
	}
}
