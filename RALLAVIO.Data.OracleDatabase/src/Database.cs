/*
 * Implements the program's database interface for Oracle through System.Data.OracleClient.
 * Initialize turns a configuration section into a connection string and one OracleConnection,
 * which the command factories, fill and update helpers and sequence lookup all share. Commands
 * built from strings bind to that connection and to the current transaction, so a transaction
 * begun with BeginTransaction reaches only commands created after it. Most execution and fill
 * helpers open a closed connection for the call and close it again, but leave an already open
 * connection as it is, which lets a caller hold it open across several calls or a transaction. In
 * the execute, fill and update methods, OracleException is rethrown as DataException with the
 * provider exception kept as inner exception. Procedure and function header text can be parsed
 * into a descriptor whose parameters feed CreateProcedureCommand.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.OracleClient;

using RALLAVIO.Common;
using RALLAVIO.Configuration;
using RALLAVIO.Data;


namespace RALLAVIO.Data.OracleDatabase
{
	/// <summary>
	/// One instance owns one connection in m_conn and at most one open transaction in m_trans;
	/// Initialize must run before any member that uses the connection, and Dispose rolls back a
	/// pending transaction and closes it.
	/// </summary>
	public class Database: IDbInitializer, IDb, IDisposable, IConfigurationObject
	{
		/// <summary>
		/// Marks bind variables in query text; CreateQueryCommand and GetParamNames add it to
		/// names, while procedure commands keep names without it.
		/// </summary>
		protected const string parameter_prefix = ":";
		/// <summary>
		/// m_trans keeps its default null; the object cannot do database work until Initialize
		/// builds the connection.
		/// </summary>
		public Database()
		{
			m_sId = null;
			m_sConnectionString = null;
			m_conn = null;
		}

		public string ResourceVersion { get { return "oracle_9"; } }

		public void Initialize (XmlElement configuration_section)
		{
			// Configuration layout

			//	<!ELEMENT resource (connection_string, add_schema_action?, 
			//				insert_record_action?, update_record_action?, 
			//				replace_record_action?, delete_record_action?, 
			//				delete_one_to_one_keys_action?, delete_one_to_many_keys_action?,
			//				delete_many_to_one_keys_action?, delete_many_to_many_keys_action?,
			//				read_all_record_keys_action?, read_one_to_one_keys_action?, read_one_to_many_keys_action?,
			//				read_many_to_one_keys_action?, read_many_to_many_keys_action?)>
			//
			// <!ELEMENT connection_string (parameter+)>
			// <!ATTLIST connection_string provider (#PCDATA) #REQUIRED>
			//
			// <!ELEMENT parameter (#PCDATA)>
			// <!ATTLIST parameter name CDATA #IMPLIED>
			//

			XmlConfig config = new XmlConfig (configuration_section);

			// The id is read from the id attribute of the section's parent element; when it is
			// absent the id becomes an empty string rather than null.
			m_sId = config.GetString ("parent::*/@id", String.Empty);

			NameValuePair [] parameters = config.GetNameValuePairs ("connection_string/parameter");

			StringBuilder sb = new StringBuilder ();
			// Each parameter becomes one name=value; pair in document order, so names Data Source
			// and User Id with values x and y give "Data Source=x;User Id=y;". Names and values
			// are copied as written.
			for (int i = 0; i < parameters.Length; i++)
			{
				string sName = parameters [i].Name;
				string sValue = parameters [i].Value;
				sb.AppendFormat ("{0}={1};", sName, sValue);
			}

			m_sConnectionString = sb.ToString ();

			// The connection is only created here, not opened; later methods open it on demand, or
			// a caller opens it through Connection.
			m_conn = new OracleConnection(m_sConnectionString);
		}

		/// <summary>
		/// Configuration id, also read and written through Id.
		/// </summary>
		protected string m_sId;
		/// <summary>
		/// Built by Initialize and split apart again by GetConfigurationSection; null until
		/// Initialize runs.
		/// </summary>
		protected string m_sConnectionString;

		/// <summary>
		/// Shared connection given to every command this class builds from text.
		/// </summary>
		protected OracleConnection m_conn;
		/// <summary>
		/// Current transaction or null when none is open; set by BeginTransaction, cleared by
		/// CommitTransaction and RollbackTransaction, and attached to each new command.
		/// </summary>
		protected OracleTransaction m_trans;


		/* 
		 * IDb
		 */

		#region IDb members

		public IDataReader ExecuteReader(IDbCommand cmd)
		{
			try
			{
				// The command's own connection is used, not m_conn. A closed connection is opened
				// and left open, unlike in ExecuteScalar and ExecuteNonQuery, because the returned
				// reader still reads through it.
				if (cmd.Connection != null)
				{
					if (cmd.Connection.State != ConnectionState.Open)
					{
						cmd.Connection.Open ();
					}

					return cmd.ExecuteReader ();
				}
				else
					throw new ArgumentException ("Connection not set");
			}
			catch (OracleException ex)
			{
				// Only OracleException is translated; the ArgumentException above and other errors
				// pass through unchanged.
				throw new DataException (ex.Message, ex);
			}
		}

		public object ExecuteScalar(IDbCommand cmd)
		{
			try
			{
				if (cmd.Connection != null)
				{
					// A connection found closed is opened for this one call and closed in the
					// finally block even when execution throws; one found open, for example under
					// a transaction, is left open.
					if (cmd.Connection.State != ConnectionState.Open)
					{
						try 
						{
							cmd.Connection.Open ();
							return cmd.ExecuteScalar ();
						}
						finally
						{
							cmd.Connection.Close ();
						}
					}
					else
					{
						return cmd.ExecuteScalar ();
					}
				}
				else
					throw new ArgumentException ("Connection not set");
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public IDbConnection Connection
		{
			get 
			{
				// Throws until Initialize has created the connection. BeginTransaction needs the
				// connection open, and this property is how a caller reaches it to open it.
				if (m_conn == null)
					throw new ArgumentException ("Connection not set");
				else
					return m_conn;
			}
		}

		public int ExecuteNonQuery(IDbCommand cmd)
		{
			try
			{	
				if (cmd.Connection != null)
				{
					// Same open-for-the-call pattern as ExecuteScalar; the affected row count from
					// the provider is returned unchanged.
					if (cmd.Connection.State != ConnectionState.Open)
					{
						try 
						{
							cmd.Connection.Open ();
							return cmd.ExecuteNonQuery ();
						}
						finally
						{
							cmd.Connection.Close();
						}
					}
					else
					{
						return  cmd.ExecuteNonQuery ();
					}
				}
				else
					throw new ArgumentException ("Connection not set");
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public IDbCommand CreateSelectTopNQueryCommand (IDbCommand select, int nCount)
		{
			// ROWNUM numbers rows as they leave the inner query, so wrapping applies any ORDER BY
			// of the inner select before the limit; nCount 5 ends the text in "WHERE ROWNUM <= 5",
			// and 0 or a negative count returns no rows.
			string sCommandText = string.Format ("SELECT * FROM ({0}) WHERE ROWNUM <= {1}", select.CommandText, nCount);
			// The select's parameters are copied to the wrapping command.
			OracleCommand cmd = new OracleCommand (sCommandText, select.Connection as OracleConnection, m_trans);
			// Each parameter must be an OracleParameter or the loop cast throws; clones, not the
			// originals, go into the new command's collection.
			foreach (OracleParameter p in select.Parameters)
				cmd.Parameters.Add ((OracleParameter)((ICloneable)p).Clone ());
			return cmd;
		}

		public IDbCommand CreateSelectTopNQueryCommand(string sSelectStatement, int nCount)
		{
			string sCommandText = string.Format ("SELECT * FROM ({0}) WHERE ROWNUM <= {1}", sSelectStatement, nCount);
			// Binds the shared connection and current transaction; no parameters are added, so
			// bind variables in the statement must be added by the caller.
			return new OracleCommand (sCommandText, m_conn, m_trans);
		}

		public IDbCommand CreateSelectTopNQueryCommand(string sTable, string sFieldList, string sWhere, string sEndOfQuery, int nCount)
		{
			// The whole select, with an ORDER BY passed in sEndOfQuery, is wrapped so ROWNUM takes
			// the first nCount rows of that order. A null, empty or blank sWhere leaves out the WHERE.
			string sCommandText = (sWhere != null && sWhere.Trim () != string.Empty)
				? string.Format ("SELECT {0} FROM {1} WHERE {2} ", sFieldList, sTable, sWhere)
				: string.Format ("SELECT {0} FROM {1} ", sFieldList, sTable);
			// A null sEndOfQuery is skipped; otherwise it follows the trailing space directly, so
			// table T, fields "A, B", where "A > 1" and "ORDER BY B" give "SELECT A, B FROM T
			// WHERE A > 1 ORDER BY B".
			if (sEndOfQuery != null)
				sCommandText += sEndOfQuery;
			// The string overload then wraps the text in the ROWNUM limit and binds m_conn and
			// m_trans.
			return CreateSelectTopNQueryCommand (sCommandText, nCount);
		}

		public void SetCommandParameterValue (IDbCommand cmd, int nParamId, object value)
		{
			// Indexes the parameter collection by position. Commands from CreateQueryCommand hold
			// no parameter for direct SQL expressions, so with descriptors a, expr, b index 1 is
			// b.
			OracleParameter param = (OracleParameter)((IList)cmd.Parameters)[nParamId];
			param.Value = value;
		}

		public void SetCommandParameterValue (IDbCommand cmd, string sParamName, object value)
		{
			// The name is given without the prefix. Procedure commands hold it bare; query commands
			// hold it with the prefix that CreateQueryCommand adds.
			OracleParameter param = (OracleParameter)cmd.Parameters[cmd.Parameters.Contains (sParamName) ? sParamName : ParameterPrefix + sParamName];
			param.Value = value;
		}

		public IDbDataAdapter CreateDataAdapter (IDbCommand SelectCmd, bool bGenerateAllCommands)
		{
			// A command that is not an OracleCommand becomes null through the as cast, leaving the
			// adapter without a select command.
			OracleDataAdapter retVal = new OracleDataAdapter (SelectCmd as OracleCommand);
			if (bGenerateAllCommands)
			{
				// Creating the builder ties it to the adapter so it derives insert, update and
				// delete commands from the select; the local variable is not read again. The
				// connection ends in the state it was found in.
				if (SelectCmd.Connection.State != ConnectionState.Open)
				{
					try 
					{
						SelectCmd.Connection.Open ();
						OracleCommandBuilder cb = new OracleCommandBuilder (retVal);
					}
					finally 
					{
						SelectCmd.Connection.Close ();
					}
				}
				else
				{
					OracleCommandBuilder cb = new OracleCommandBuilder (retVal);
				}
			}
			return retVal;
		}
		public IDbDataAdapter CreateDataAdapter (IDbCommand SelectCmd)
		{
			// Only the select command is set; insert, update and delete commands stay unset.
			return new OracleDataAdapter (SelectCmd as OracleCommand);
		}
		public IDbDataAdapter CreateDataAdapter (string sSelectSql, bool bGenerateAllCommands)
		{
			// The select is built on the shared connection without the current transaction, unlike
			// CreateQueryCommand.
			OracleCommand select = new OracleCommand (sSelectSql, m_conn);
			return CreateDataAdapter (select, bGenerateAllCommands);
		}
		public IDbDataAdapter CreateDataAdapter (string sSelectSql)
		{
			OracleCommand select = new OracleCommand (sSelectSql, m_conn);
			return CreateDataAdapter (select);
		}

		public void SetDataAdapterUpdateBatchSize (IDbDataAdapter da, int batchSize)
		{
			// Oracle does not support batch statements
		}

		public DataSet FillDataSet(DataAdapterCollection adapters)
		{
			try 
			{
				DataSet ds = new DataSet ();
				// Opening m_conn once around the loop lets all adapters that use it share one open
				// connection; DataAdapter.Fill opens and closes a closed connection on its own, so
				// adapters on other connections still fill. Every item must be an
				// OracleDataAdapter, and an empty collection gives an empty DataSet.
				if (m_conn.State != ConnectionState.Open)
				{
					try 
					{
						m_conn.Open ();
						foreach (OracleDataAdapter da in adapters)
						{
							da.Fill (ds);
						}
					}
					finally
					{
						m_conn.Close ();
					}
				}
				else
				{
					foreach (OracleDataAdapter da in adapters)
					{
						da.Fill (ds);
					}
				}

				return ds;
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public DataSet FillDataSet(IDbDataAdapter adapter)
		{
			try 
			{
				DataSet ds = new DataSet ();
				// No connection handling here: Fill opens a closed connection itself and closes it
				// afterwards.
				adapter.Fill (ds);
				return ds;
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public DataSet FillDataSet(DataAdapterCollection adapters, StringCollection tables)
		{
			try 
			{
				DataSet ds = new DataSet ();
				if (m_conn.State != ConnectionState.Open)
				{
					try 
					{
						m_conn.Open ();
						// Adapters and table names pair by index up to the shorter list, so three
						// adapters with two names fill two tables and skip the third adapter.
						for (int i = 0; i < System.Math.Min (adapters.Count, tables.Count); i++)
						{
							OracleDataAdapter da = (OracleDataAdapter)adapters [i];
							da.Fill (ds, tables [i]);
						}
					}
					finally
					{
						m_conn.Close ();
					}
				}
				else
				{
					for (int i = 0; i < System.Math.Min (adapters.Count, tables.Count); i++)
					{
						OracleDataAdapter da = (OracleDataAdapter)adapters [i];
						da.Fill (ds, tables [i]);
					}
				}
				return ds;
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public DataSet FillDataSet(IDbDataAdapter adapter, string sTable)
		{
			try 
			{
				DataSet ds = new DataSet ();
				// Another IDbDataAdapter type fails this cast with InvalidCastException, which is
				// not wrapped.
				OracleDataAdapter da = (OracleDataAdapter)adapter;
				da.Fill (ds, sTable);
				return ds;
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public DataTable FillDataTable(IDbDataAdapter adapter)
		{
			try 
			{
				DataTable dt = new DataTable ();
				OracleDataAdapter da = (OracleDataAdapter)adapter;
				da.Fill (dt);
				return dt;
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public void UpdateDataSet(IDbDataAdapter adapter, DataSet ds)
		{	
			try 
			{
				// Sends pending inserts, updates and deletes through the adapter's commands; a
				// changed row whose matching command is unset makes Update throw, which the
				// bGenerateAllCommands option of CreateDataAdapter provides for.
				adapter.Update (ds);
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public void UpdateDataSet(DataAdapterCollection adapters, StringCollection tables, DataSet ds)
		{	
			try 
			{
				if (m_conn.State != ConnectionState.Open)
				{
					try 
					{
						m_conn.Open ();
						
						// Same index pairing as the fill overload: tables are written one by one
						// in list order, each adapter sending only its named table.
						for (int i = 0; i < System.Math.Min (adapters.Count, tables.Count); i++)
						{
							OracleDataAdapter da = (OracleDataAdapter)adapters [i];
							da.Update (ds, tables [i]);
						}
					}
					finally
					{
						m_conn.Close ();
					}
				}
				else
				{
					for (int i = 0; i < System.Math.Min (adapters.Count, tables.Count); i++)
					{
						OracleDataAdapter da = (OracleDataAdapter)adapters [i];
						da.Update (ds, tables [i]);
					}
				}
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public void UpdateDataSet(IDbDataAdapter adapter, string sTable, DataSet ds)
		{	
			try 
			{
				OracleDataAdapter da = (OracleDataAdapter)adapter;
				da.Update (ds, sTable);
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public void UpdateDataTable(IDbDataAdapter adapter, DataTable dt)
		{	
			try 
			{
				OracleDataAdapter da = (OracleDataAdapter)adapter;
				da.Update (dt);
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		public void UpdateDataRows(IDbDataAdapter adapter, DataRow [] rows)
		{
			try 
			{
				OracleDataAdapter da = (OracleDataAdapter)adapter;
				// Only the given rows are sent, each through the command that matches its row
				// state.
				da.Update (rows);
			}
			catch (OracleException ex)
			{
				throw new DataException (ex.Message, ex);
			}
		}

		protected string [] GetParamNames (IDbParameter[] parameters)
		{
			// Gives one entry per descriptor in the same order, used as string.Format arguments: a
			// direct SQL expression contributes the text of its value verbatim, any other
			// parameter the prefix plus its ToString() text. A direct expression with a null Value
			// throws NullReferenceException.
			string [] retVal = new string [parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				if (parameters [i].IsDirectSqlExpression)
				{
					retVal [i] = parameters[i].Value.ToString ();
				}
				else
				{
					retVal [i] = ParameterPrefix + parameters [i].ToString ();
				}
			}

			return retVal;
		}

		public IDbCommand CreateQueryCommand(string sSqlTemplate, params IDbParameter[] parameters)
		{
			// Placeholders {0}, {1} and so on refer to positions in parameters, direct expressions
			// included, so "SELECT * FROM T WHERE A = {0}" with one bound parameter gets ':' plus
			// that parameter's text in place of {0}. Literal braces in the template must be
			// doubled for string.Format.
			string sSql = string.Format (sSqlTemplate, GetParamNames (parameters));

			OracleCommand retVal = new OracleCommand (sSql, m_conn, m_trans);
			retVal.CommandType = CommandType.Text;
		
			// Each element must be a ParamDescriptor or the loop cast throws. Only bound
			// parameters are added, each named with the prefix, keeping their order among the
			// bound ones.
			foreach (ParamDescriptor paramDescr in parameters)
			{
				if (!paramDescr.IsDirectSqlExpression)
				{
					OracleParameter param = new OracleParameter ();
					param.ParameterName = ParameterPrefix + paramDescr.ParameterName;
					param.OracleType = DataTypeToOracleType (paramDescr.DataType);
					param.Size = paramDescr.Size;
					param.SourceColumn = paramDescr.SourceColumn;
					param.Direction = paramDescr.Direction;
					param.Precision = paramDescr.Precision;
					param.Scale = paramDescr.Scale;
					param.SourceVersion = paramDescr.SourceVersion;
					param.Value = paramDescr.Value;
					retVal.Parameters.Add (param);
				}
			}

			return retVal;
		}

		public IDbCommand CreateQueryCommand(string sSqlTemplate, ParamDescriptorCollection parameters)
		{
			ParamDescriptor [] descs = new ParamDescriptor [parameters.Count];
			for (int i = 0; i < descs.Length; i++)
			{
				descs [i] = parameters [i];
			}

			return CreateQueryCommand (sSqlTemplate, descs);
		}

		public IDbCommand CreateQueryCommand(string sSqlTemplate, string sParamDescriptorXml, params object [] values)
		{
			ParamDescriptorCollection parameters = new ParamDescriptorCollection (sParamDescriptorXml);
			// values is read by descriptor position; extra values are ignored, and fewer values
			// than descriptors throw IndexOutOfRangeException.
			for (int i = 0; i < parameters.Count; i++)
			{
				parameters [i].Value = values [i];
			}

			return CreateQueryCommand (sSqlTemplate, parameters);
		}

		public IDbCommand CreateQueryCommand(string sSql)
		{
			// The text is used as given, bound to the shared connection and current transaction,
			// with no parameters.
			return new OracleCommand (sSql, m_conn, m_trans);
		}

		public IProcedureDescriptor ParseProcedureDefinitionSql(string sProcDefSql)
		{
			//   Procedure definition example
			//
			//   PROCEDURE BUILDS_Add ("AccessKey" INT,
			//	"CollectionPointId" INT,
			//	"CollectionPointsAllocated" INT,
			//	"Enabled" INT,
			//	"Id" INT,
			//	"Month" INT,
			//	"Name" VARCHAR,
			//	"Year" INT,
			//	"WeekNumber" INT);
			//
			//	Function Definition example
			//
			//	FUNCTION BUILDS_Log2 ("Id" INT,
			//	"Month" INT,
			//	"Name" VARCHAR,
			//	"Year" INT)
			//	RETURN INT;
			//

			IProcedureDescriptor retVal = null;
			int nProcStart, nParamStart, nParamEnd;
			
			// first, check if it's a procedure
			bool bIsProcedure = true;
			// Keyword search is case-insensitive and takes the first match anywhere, so a name
			// that contains "procedure" before the real keyword would break the name extraction.
			// The list runs from the first "(" to the ")" that closes it.
			nProcStart = sProcDefSql.ToLower().IndexOf ("procedure");
			if (nProcStart >= 0)
			{
				// If neither keyword is found nProcStart stays -1, which the check below rejects.
				nProcStart += "procedure".Length;
			}
			else
			{
				bIsProcedure = false;
				nProcStart = sProcDefSql.ToLower().IndexOf ("function");
				if (nProcStart >= 0)
				{
					nProcStart += "function".Length;
				}
			}

			nParamStart = sProcDefSql.IndexOf ("(");
			nParamEnd = ProcedureDescriptor.FindParameterListEnd (sProcDefSql, nParamStart);

			// Rejects text with no keyword, no '(', no closing ')', or a keyword that appears
			// after the first '('.
			if (nProcStart == -1 || nParamStart == -1 || nParamEnd == -1 || nProcStart > nParamStart || nParamEnd < nParamStart)
			{
				throw new ArgumentException ("Invalid SQL procedure / function definition format", sProcDefSql);
			}

			retVal = new ProcedureDescriptor ();
			// For "FUNCTION BUILDS_Log2 (...) RETURN INT;" the text between the keyword and the
			// first '(' trims to "BUILDS_Log2" once quotes are removed.
			retVal.ProcedureName = sProcDefSql.Substring (nProcStart, nParamStart - nProcStart).Trim ();
			retVal.ProcedureName = retVal.ProcedureName.Replace ("\"", "");
		
			// Only the text between the brackets is parsed; an empty list skips ParseParams.
			string sParams = sProcDefSql.Substring (nParamStart + 1, nParamEnd - nParamStart - 1).Trim ();
			if (sParams.Length > 0)
			{
				retVal.ParameterDescriptors = ParseParams (sParams);
			}

			if (!bIsProcedure)
			{
				// Functions get an extra ReturnValue parameter appended after the declared ones,
				// typed from the text after the closing bracket.
				AddReturnParam (retVal.ParameterDescriptors, sProcDefSql, nParamEnd);
			}

			return retVal;
		}

		protected void AddReturnParam (ParamDescriptorCollection parameters, string sProcDefSql, int nCloseBracket)
		{
			ParamDescriptor retValParam = new ParamDescriptor ();
			// Procedure commands keep parameter names without the prefix, so this parameter is
			// named "return" in the command as well.
			retValParam.ParameterName = "return";
			retValParam.Direction = ParameterDirection.ReturnValue;

			// Text after the closing bracket must start with RETURN. Only the first word after it,
			// without a closing semicolon, is taken as the type, so "RETURN INT;" gives "INT".
			string sReturns = sProcDefSql.Substring (nCloseBracket + 1).Trim ();
			if (!sReturns.ToLower ().StartsWith ("return"))
			{
				throw new ArgumentException ("Return type must be specified for a function", sProcDefSql);
			}

			sReturns = sReturns.Substring ("return".Length).Trim ();
			int nSpacePos = sReturns.IndexOf (" ");
			if (nSpacePos != -1)
			{
				sReturns = sReturns.Substring (0, nSpacePos).Trim ();
			}

			retValParam.DataType = GetParamType (sReturns.TrimEnd (';'));
			// String return types get size 2000, the same default ParseParams gives string
			// parameters.
			if (retValParam.DataType == DataType.AnsiString || retValParam.DataType == DataType.UnicodeString)
				retValParam.Size = 2000;

			parameters.Add (retValParam);
		}

		protected ParamDescriptorCollection ParseParams (string sParams)
		{
			ParamDescriptorCollection retVal = new ParamDescriptorCollection ();

			// Params is used as a keyed collection whose keys become parameter names and whose
			// values are description strings.
			DelimitedParamString parser = new DelimitedParamString(sParams, ',', ' ');
	
			foreach (string sParamName in parser.Params.Keys)
			{
				ParamDescriptor paramDescr = new ParamDescriptor ();

				paramDescr.ParameterName = sParamName;
				// Two words are a mode and a type, so "IN INT" gives Input and Int; three words
				// such as "IN OUT VARCHAR2" give InputOutput with the third word as type. Any
				// other count leaves direction and type unset by this method, and repeated
				// whitespace yields empty words that change the count.
				string [] sDescr = ((string)parser.Params [sParamName]).Split (new char [] {' ', '\t', '\n'});

				if (sDescr.Length == 2)
				{
					// Any first word other than "in", compared case-insensitively, counts as
					// output.
					if (sDescr [0].ToLower () == "in")
						paramDescr.Direction = ParameterDirection.Input;
					else
						paramDescr.Direction = ParameterDirection.Output;

					paramDescr.DataType = GetParamType (sDescr [1]);
					if (paramDescr.DataType == DataType.AnsiString || paramDescr.DataType == DataType.UnicodeString)
						paramDescr.Size = 2000;	// some default length for "varchar", otherwise the Oracle driver will tink it's 30 characters
				}
				else if (sDescr.Length == 3)
				{
					paramDescr.Direction = ParameterDirection.InputOutput;
					paramDescr.DataType = GetParamType (sDescr [2]);
					if (paramDescr.DataType == DataType.AnsiString || paramDescr.DataType == DataType.UnicodeString)
						paramDescr.Size = 2000;	// some default length
				}

				// Every entry is added, including ones whose word count matched neither case.
				retVal.Add (paramDescr);
			}

			return retVal;
		}

		public IDbCommand CreateProcedureCommand(IProcedureDescriptor ProcDescriptor)
		{
			return CreateProcedureCommand (ProcDescriptor.ProcedureName, ProcDescriptor.ParameterDescriptors);
		}

		public IDbCommand CreateProcedureCommand(string sProcName, params IDbParameter[] parameters)
		{
			// The procedure name is the command text; the shared connection and current
			// transaction are attached.
			OracleCommand retVal = new OracleCommand (sProcName, m_conn, m_trans);
			retVal.CommandType = CommandType.StoredProcedure;

			foreach (ParamDescriptor paramDescr in parameters)
			{
				// Descriptors with a null or empty name are skipped; named ones keep their names
				// unprefixed, which is how SetCommandParameterValue by name finds them.
				if (paramDescr.ParameterName != null && paramDescr.ParameterName != string.Empty)
				{
					OracleParameter param = new OracleParameter ();
					param.ParameterName = paramDescr.ParameterName;
					param.OracleType = DataTypeToOracleType (paramDescr.DataType);
					param.Size = paramDescr.Size;
					param.SourceColumn = paramDescr.SourceColumn;
					param.Direction = paramDescr.Direction;
					param.Precision = paramDescr.Precision;
					param.Scale = paramDescr.Scale;
					param.SourceVersion = paramDescr.SourceVersion;
					param.Value = paramDescr.Value;
					retVal.Parameters.Add (param);
				}
			}

			return retVal;
		}

		public IDbCommand CreateProcedureCommand(string sProcName, ParamDescriptorCollection parameters)
		{
			ParamDescriptor [] descrs = new ParamDescriptor [parameters.Count];
			for (int i = 0; i < descrs.Length; i++)
			{
				descrs [i] = parameters [i];
			}

			return CreateProcedureCommand (sProcName, descrs);
		}

		public IDbCommand CreateProcedureCommand(string sProcName, string sParamDescriptorXml, params object [] values)
		{
			ParamDescriptorCollection parameters = new ParamDescriptorCollection (sParamDescriptorXml);
			for (int i = 0; i < parameters.Count; i++)
			{
				// Same positional pairing as the query overload: extra values are ignored, too few
				// throw.
				parameters [i].Value = values [i];
			}

			return CreateProcedureCommand (sProcName, parameters);
		}

		public string ToDbDateTimeString (DateTime dt)
		{
			// "MMM" takes the month abbreviation from the current thread culture, while Oracle
			// reads MON in the session's language, so both must name months alike for to_date to
			// accept the text. The result is SQL text to embed in a statement, not a bind value.
			return string.Format ("to_date('{0}','DD-MON-YYYY HH24:MI:SS')", 
				dt.ToString ("dd-MMM-yyyy HH:mm:ss"));
		}

		public string CurrentGmtDateFunction
		{
			get 
			{
				return "SYSDATE";
			}
		}

		public string CurrentDateFunction
		{
			get 
			{
				return "SYSDATE";
			}
		}

		public string CurrentDatePlusDays (int nDays)
		{
			// Oracle date arithmetic counts in days, so nDays 3 gives "SYSDATE +  3 ".
			return string.Format ("SYSDATE +  {0} ", nDays);
		}


		public string CurrentDatePlusSeconds (int nSeconds)
		{
			// The seconds become a fraction of a day inside Oracle: 7200 gives SYSDATE +
			// (7200/3600/24), two hours later, since Oracle divides without truncating.
			return string.Format ("SYSDATE + ({0}/3600/24) ", nSeconds);
		}

		public System.DateTime MinDateTime ()
		{
			// The provider's OracleDateTime bounds, converted to DateTime.
			return OracleDateTime.MinValue.Value;
		}

		public DateTime MaxDateTime ()
		{
			return OracleDateTime.MaxValue.Value;
		}

		public Int64 GenerateUniqueSequenceNumber (string sSequenceName)
		{
			Int64 retVal;
			// m_conn is opened only for the lookup when closed; the inner ExecuteScalar then finds
			// it open and leaves closing to the finally block here.
			if (m_conn.State != ConnectionState.Open)
			{
				try 
				{
					m_conn.Open ();
					retVal = CreateUniqueSequenceNumberInternal (sSequenceName);
				}
				finally
				{
					m_conn.Close ();
				}
			}
			else
			{
				return CreateUniqueSequenceNumberInternal (sSequenceName);
			}

			return retVal;
		}

		protected Int64 CreateUniqueSequenceNumberInternal (string sSequenceName)
		{
			// The sequence name goes into the SQL text as given; each call consumes a sequence
			// value even if the caller discards it.
			string sql = string.Format ("select {0}.nextval from dual", sSequenceName);

			IDbCommand cmd = CreateQueryCommand (sql);
			object val = ExecuteScalar (cmd);
			return Convert.ToInt64 (val);
		}

		#endregion


		protected DataType GetParamType (string sOracleType)
		{
			DataType retVal;

			// Names are compared lower-cased, so "VARCHAR2" and "varchar2" both give AnsiString;
			// number maps to Double and long to Long. Any name not listed, such as "varchar" or
			// "integer", throws a plain Exception.
			if (sOracleType.ToLower() == "varchar2")
				retVal = DataType.AnsiString;
			else if (sOracleType.ToLower() == "char")
				retVal = DataType.Char;
			else if (sOracleType.ToLower() == "number")
				retVal = DataType.Double;
			else if (sOracleType.ToLower() == "int")
				retVal = DataType.Int;
			else if (sOracleType.ToLower() == "long")
				retVal = DataType.Long;
			else if (sOracleType.ToLower() == "date")
				retVal = DataType.DateTime;
			else if (sOracleType.ToLower() == "sys_refcursor")
				retVal = DataType.Recordset;
			else
				throw new Exception ("Unsupported data type: " + sOracleType);

			return retVal;
		}

		public string GetDataType (DataType type)
		{
			// Returns the OracleType member name, for example "VarChar" for AnsiString;
			// unsupported types throw as in DataTypeToOracleType.
			OracleType orType = DataTypeToOracleType (type);
			return orType.ToString ();
		}

		public bool IsDbException(Exception ex)
		{
			// A DataException thrown by this class returns false even though it wraps an
			// OracleException as inner exception.
			if (ex is OracleException)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		protected OracleType DataTypeToOracleType (DataType type)
		{
			// WARNING - possible data loss. e.g. System.DateTime
			switch (type)
			{
				// Several DataType members share one OracleType: AnsiStringFixedLength and Char
				// give Char, Text and UnicodeText give Clob, Byte and Boolean give Byte, Decimal
				// and Long give Number, Binary and UniqueIdentifier give Blob, so the OracleType
				// alone cannot tell them apart.
				case DataType.AnsiStringFixedLength:
					return OracleType.Char;
				case DataType.UnicodeStringFixedLength:
					return OracleType.NChar;
				case DataType.AnsiString:
					return OracleType.VarChar;
				case DataType.UnicodeString:
					return OracleType.NVarChar;
				case DataType.Char:
					return OracleType.Char;
				case DataType.UnicodeChar:
					return OracleType.NChar;
				case DataType.UnicodeText:
					return OracleType.Clob;
				case DataType.Text:
					return OracleType.Clob;
				case DataType.Binary:
					return OracleType.Blob;
				case DataType.Byte:
					return OracleType.Byte;
				case DataType.Boolean:
					return OracleType.Byte;
				case DataType.DateTime:
					return OracleType.DateTime;
				case DataType.Double:
					return OracleType.Double;
				case DataType.Decimal:
					return OracleType.Number;
				case DataType.Int:
					return OracleType.Int32;
				case DataType.Long:
					return OracleType.Number;
				case DataType.Recordset:
					return OracleType.Cursor;
				case DataType.UniqueIdentifier:
					return OracleType.Blob;
				// Every DataType member not listed above throws.
				default:
					throw new ArgumentException ("Unsupported data type", type.ToString ());
			}
		}

		protected OracleType StringToOracleType (string sDbType)
		{
			// Case-insensitive lookup by enum member name, so "varchar" gives OracleType.VarChar;
			// an unknown name throws ArgumentException from Enum.Parse.
			OracleType retVal = (OracleType)Enum.Parse (typeof (OracleType), sDbType, true);
			return retVal;
		}

		/* 
		 * ITransaction
		 */

		#region ITransaction members

		public IDbTransaction BeginTransaction()
		{
			// Only one transaction at a time: a second call before commit or rollback throws. The
			// caller must already have opened the connection, and the transaction reaches only
			// commands created afterwards, since each factory reads m_trans when it builds a
			// command.
			if (m_trans != null) 
				throw new DataException ("Transaction already began");
			if (m_conn == null)
				throw new DataException ("Connection must exist before transaction is created");
			if (m_conn.State != ConnectionState.Open)
				throw new DataException ("Connection must be open before transaction is created");
	
			return m_trans = m_conn.BeginTransaction ();

		}

		public void CommitTransaction()
		{
			if (m_trans == null)
				throw new DataException ("Transaction does not exist");

			// If Commit throws, m_trans stays set so the caller can still roll back; only after
			// success is it cleared, letting a new transaction begin.
			m_trans.Commit ();
			m_trans = null;
		}

		public void RollbackTransaction()
		{
			if (m_trans == null)
				throw new DataException ("Transaction does not exist");

			m_trans.Rollback ();
			m_trans = null;
		}

		public IDbTransaction Transaction
		{
			// Null when no transaction is open.
			get {return m_trans;}
		}

		#endregion


		#region IDisposable Members

		public void Dispose()
		{
			if (m_conn != null)
			{
				// An uncommitted transaction is rolled back before closing, but only while the
				// connection is still open.
				if (m_conn.State == ConnectionState.Open && m_trans != null)
				{
					m_trans.Rollback ();
				}
				m_conn.Close ();
			}
		}

		#endregion

		#region IPersistableConfigObject Members

		public IConfigurationView GetView (bool bEditable)
		{
			// No configuration view is offered for this object.
			return null;
		}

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

		public XmlElement GetConfigurationSection (IConfigurationObjectFactory config_factory)
		{
			// Rebuilds the layout Initialize reads, one parameter element per pair of the stored
			// connection string, so Initialize must have set that string first.
			XmlElement retVal = config_factory.GetEmptyConfigurationSectionElement ();
			XmlDocument doc = retVal.OwnerDocument;

			XmlElement connection_string = doc.CreateElement ("connection_string");
			retVal.AppendChild (connection_string);

			// The trailing ';' that Initialize writes leaves an empty last piece, which like any
			// piece without '=' is dropped. Only the first '=' splits, so "A=b=c" gives name A and
			// value b=c.
			string [] pairs = m_sConnectionString.Split ((";").ToCharArray ());
			foreach (string sPair in pairs)
			{
				string [] sParts = sPair.Split ("=".ToCharArray (), 2);
				if (sParts.Length == 2)
				{
					XmlElement param = doc.CreateElement ("parameter");
					connection_string.AppendChild (param);
					param.SetAttribute ("name", sParts [0].Trim ());
					param.InnerText = XmlConfig.CDataXml (sParts [1].Trim ());
				}
			}

			return retVal;
		}

		#endregion


		#region Bulk Copy

		public bool CanBulkCopy
		{
			get 
			{
				// Callers can check this before BulkCopy, whose overloads here all throw
				// DataException.
				return false;
			}
		}

		public Int64 BulkCopy (string sDestinationTable, DataTable srcTable, int nTimeoutSec)
		{
			throw new DataException ("Bulk Copy is not implemented for Oracle Data Provider");
		}

		public Int64 BulkCopy (string sDestinationTable, DataTable srcTable, int batchSize, int nTimeoutSec)
		{
			throw new DataException ("Bulk Copy is not implemented for Oracle Data Provider");
		}

		public Int64 BulkCopy (string sDestinationTable, DataRowCollection rows, int nTimeoutSec)
		{
			throw new DataException ("Bulk Copy is not implemented for Oracle Data Provider");
		}

		public Int64 BulkCopy (string sDestinationTable, DataRowCollection rows, int batchSize, int nTimeoutSec)
		{
			throw new DataException ("Bulk Copy is not implemented for Oracle Data Provider");
		}

		public Int64 BulkCopy (string sDestinationTable, IDataReader reader, int nTimeoutSec)
		{
			throw new DataException ("Bulk Copy is not implemented for Oracle Data Provider");
		}

		public Int64 BulkCopy (string sDestinationTable, IDataReader reader, int batchSize, int nTimeoutSec)
		{
			throw new DataException ("Bulk Copy is not implemented for Oracle Data Provider");
		}
		#endregion
	
		#region IDbImplementationInfo Members

		public string ParameterPrefix
		{
			// Always ":", the marker OracleClient uses for bind variables.
			get{return parameter_prefix;}
		}
		#endregion
	}
}
