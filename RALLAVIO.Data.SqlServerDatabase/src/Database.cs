/*
 * Implements the SQL Server side of the data layer: Initialize builds a connection string from
 * configuration name/value pairs and creates the single SqlConnection that the command, adapter,
 * fill, update, sequence and bulk-copy helpers share. Commands are built from raw SQL, from
 * templates whose placeholders become @-prefixed parameters, or from procedure descriptors parsed
 * out of CREATE PROCEDURE or CREATE FUNCTION text. Every SqlCommand created here is bound to the
 * current m_trans and, except when wrapping a caller's select, to m_conn. Most execution helpers
 * open a closed connection just for the call and close it again, but leave a connection the caller
 * opened untouched, which is what lets a transaction from BeginTransaction span several calls.
 * SqlException from most operations is rethrown as DataException with the original kept as inner
 * exception.
 */
using RALLAVIO.Common;
using RALLAVIO.Configuration;
using System;
using System.Text;
using System.Data;
using System.Xml;

using System.Data.SqlClient;
using System.Data.SqlTypes;

using RALLAVIO.Data;
using System.Collections.Specialized;

namespace RALLAVIO.Data.SqlServerDatabase
{
   /// <summary>
   /// Holds one connection and at most one pending transaction per instance; Initialize must run
   /// before any member that uses m_conn, since the constructor leaves it null.
   /// </summary>
   public class Database : IDbInitializer, IDb, IDisposable, IConfigurationObject
   {
      // members
      protected const string parameter_prefix = "@";
      /// <summary>
      /// Identifier read from the id attribute of the configuration section's parent element; also
      /// settable through Id.
      /// </summary>
      protected string m_sId;
      /// <summary>
      /// Built by Initialize as "name=value;" pairs and split back into pairs by
      /// GetConfigurationSection.
      /// </summary>
      protected string m_sConnectionString;
      /// <summary>
      /// Created once in Initialize and used by every command, adapter, fill, sequence and bulk
      /// helper that does not take its connection from a caller-supplied command.
      /// </summary>
      protected SqlConnection m_conn;
      /// <summary>
      /// Non-null only between BeginTransaction and CommitTransaction or RollbackTransaction; each
      /// command and SqlBulkCopy created while it is set is enlisted in it.
      /// </summary>
      protected SqlTransaction m_trans;
      /// <summary>
      /// Written by bulk_SqlRowsCopied with the running total, reset to zero before each copy and
      /// read right after WriteToServer, all inside lock(this).
      /// </summary>
      protected long m_nRowCnt; // temp used for Bulk Insert

      // construction / destruction
      public Database()
      {
         m_sId = null;
         m_sConnectionString = null;
         m_conn = null;
      }

      //Database identity
      public string ResourceVersion
      {
         get
         {
            return "sql_server_2005";
         }
      }
      
      // initialization
      public void Initialize(XmlElement configuration_section)
      {
         // get the connection string from the configuration object
         XmlConfig config = new XmlConfig(configuration_section);

         // The id comes from the parent element of the section, not the section itself; a missing
         // attribute yields an empty string.
         m_sId = config.GetString("parent::*/@id", string.Empty);

         NameValuePair[] parameter_settings = config.GetNameValuePairs("connection_string/parameter");

         // compose the connection string from the name/value pairs
         StringBuilder s = new StringBuilder();
         for (int i = 0; i < parameter_settings.Length; i++)
         {
            string name = parameter_settings[i].Name;
            string value = parameter_settings[i].Value;
            // Values are appended as given, so the pairs Server=db1 and Database=app produce
            // "Server=db1;Database=app;" with a trailing semicolon; no pairs produce an empty
            // string.
            s.AppendFormat("{0}={1};", name, value);
         }
         m_sConnectionString = s.ToString();

         // create the sql server connection
         m_conn = new SqlConnection(m_sConnectionString);
      }


      //
      // Database IDb interface implementation
      // 


      // properties
      public string ParameterPrefix
      {
         get
         {
            // The same prefix is prepended by SetCommandParameterValue(string) and by the query
            // and procedure command builders.
            return Database.parameter_prefix;
         }
      }

      // methods

      public IDataReader ExecuteReader(System.Data.IDbCommand cmd)
      {
         IDataReader reader = null;
         try
         {
            // The command's own connection is checked and opened, which need not be m_conn.
            if (cmd.Connection != null)
            {
               // open the connection if necessary
               if (cmd.Connection.State != ConnectionState.Open)
               {
                  // Opened here but never closed here: the returned reader reads over this open
                  // connection, so closing it is left to whoever disposes the reader or the
                  // connection.
                  cmd.Connection.Open();
               }

               // let select command do it's thing
               reader = cmd.ExecuteReader();
            }
            else
            {
               throw new ArgumentException("Connection not set");
            }
         }
         catch (System.Data.SqlClient.SqlException e)
         {
             // Only SqlException is translated, keeping its message and the original as inner
             // exception; the ArgumentException thrown above is not caught and reaches the caller
             // unchanged.
             throw new DataException(e.Message, e);
         }
         
         return reader;
      }

      public object ExecuteScalar(System.Data.IDbCommand cmd)
      {
         object scalar = null;
         try
         {
             if (cmd.Connection != null)
             {
                 // open the connection if necessary
                 if (cmd.Connection.State != ConnectionState.Open)
                 {
                     try
                     {
                         // A connection opened for just this call is closed in the finally block
                         // even when ExecuteScalar throws, so a caller who left it closed finds it
                         // closed again.
                         cmd.Connection.Open();
                         scalar = cmd.ExecuteScalar();
                     }
                     finally
                     {
                         cmd.Connection.Close();
                     }
                 }
                 else // already open
                 {
                     // let select command do it's thing
                     scalar = cmd.ExecuteScalar();
                 }
             }
             else
             {
                 throw new ArgumentException("Connection not set");
             }
         }
         catch (System.Data.SqlClient.SqlException e)
         {
             throw new DataException(e.Message, e);
         }

         // Null when the query returns no rows; a database NULL comes back as DBNull.
         return scalar;
      }

      public IDbConnection Connection
      {
         get
         {
            // Guards members that reach m_conn through this property, such as the DoBulkCopy
            // overloads, from running before Initialize.
            if (m_conn == null)
            {
               throw new ArgumentException("Connection not set");
            }
            return m_conn;
         }
      }

      public int ExecuteNonQuery(System.Data.IDbCommand cmd)
      {
         int nRowsAffected = 0;
         try
         {
            if (cmd.Connection != null)
            {
               // open the connection if necessary
               if (cmd.Connection.State != ConnectionState.Open)
               {
                  // Same open-for-the-call pattern as ExecuteScalar; while a transaction is
                  // pending the connection is already open, so the other branch runs and the
                  // connection stays open for later commands.
                  try
                  {
                     cmd.Connection.Open();
                     nRowsAffected = cmd.ExecuteNonQuery();
                  }
                  finally
                  {
                     cmd.Connection.Close();
                  }
               }
               else // already open
               {
                  // let select command do it's thing
                  nRowsAffected = cmd.ExecuteNonQuery();
               }
            }
            else
            {
               throw new ArgumentException("Connection not set");
            }
         }
         catch (System.Data.SqlClient.SqlException e)
         {
            throw new DataException(e.Message, e);
         }
         
         // For statements where SQL Server reports no count, such as under SET NOCOUNT ON,
         // SqlCommand.ExecuteNonQuery returns -1.
         return nRowsAffected;
      }


      /// <summary>
      /// Wraps an existing select as a derived table so TOP applies without editing its text;
      /// nCount 10 gives "SELECT TOP (10) * FROM (&lt;select&gt;) AS tbl_" followed by 32 hex
      /// digits, and the fresh GUID keeps the alias distinct from any name inside the wrapped
      /// query.
      /// </summary>
      public System.Data.IDbCommand CreateSelectTopNQueryCommand(System.Data.IDbCommand select, int nCount)
      {
          // nested query generates new command
          string sSql = string.Format("SELECT TOP ({1}) * FROM ({0}) AS tbl_{2}", select.CommandText, nCount, Guid.NewGuid().ToString("N"));

          // The current transaction is attached because SqlClient rejects a command without one on
          // a connection that has a pending transaction. The select's parameters are copied.
          SqlCommand cmd = new SqlCommand(sSql, select.Connection as SqlConnection, m_trans);
          // Each parameter is cloned because a SqlParameter can belong to only one parameter
          // collection at a time, and adding the originals to the new command would throw.
          foreach (SqlParameter p in select.Parameters)
             cmd.Parameters.Add((SqlParameter)((ICloneable)p).Clone());
          return cmd;
      }

      public System.Data.IDbCommand CreateSelectTopNQueryCommand(string sSelectStatement, int nCount)
      {
          // nested query generates new command
          string sSql = string.Format("SELECT TOP ({1}) * FROM ({0}) AS tbl_{2}", sSelectStatement, nCount, Guid.NewGuid().ToString("N"));

          // Unlike the command overload, this binds to m_conn rather than to a caller's
          // connection.
          return new SqlCommand(sSql, m_conn, m_trans);
      }

      public System.Data.IDbCommand CreateSelectTopNQueryCommand(string sTable, string sFieldList, string sWhere, string sEndOfQuery, int nCount)
      {
          string sSql;
          // A null or whitespace-only filter drops the WHERE clause; table "orders", fields "id,
          // name" and count 5 give "SELECT TOP (5) id, name FROM orders ".
          if (sWhere != null && sWhere.Trim() != string.Empty)
          {
              sSql = string.Format("SELECT TOP ({3}) {0} FROM {1} WHERE {2}  ", sFieldList, sTable, sWhere, nCount);
          }
          else
          {
              sSql = string.Format("SELECT TOP ({2}) {0} FROM {1} ", sFieldList, sTable, nCount);
          }
          if (sEndOfQuery != null)
          {
              // Appended raw after the trailing space, so clauses such as ORDER BY can follow; all
              // pieces are joined as text, not passed as parameters.
              sSql += sEndOfQuery;
          }
          System.Data.IDbCommand command;

          command = new SqlCommand(sSql, m_conn, m_trans);

          return command;
      }

      public void SetCommandParameterValue(System.Data.IDbCommand cmd, int nParamId, object value)
      {
         // Indexed by position, which for commands from CreateQueryCommand follows the order of
         // the descriptors that are not direct SQL expressions.
         SqlParameter param = (SqlParameter)cmd.Parameters[nParamId];
         param.Value = value;
      }

      public void SetCommandParameterValue(System.Data.IDbCommand cmd, string sParamName, object value)
      {
         // Callers pass the bare name, so "id" is looked up as "@id"; a name not in the collection
         // makes the SqlParameterCollection indexer throw.
         SqlParameter param = (SqlParameter)cmd.Parameters[Database.parameter_prefix + sParamName];
         param.Value = value;
      }

      public System.Data.IDbDataAdapter CreateDataAdapter(System.Data.IDbCommand SelectCmd, 
            bool bGenerateAllCommands)
      {
         // A command that is not a SqlCommand becomes null through the as cast, leaving the
         // adapter without a select command.
         SqlDataAdapter da = new SqlDataAdapter(SelectCmd as SqlCommand);
         
         // batchsize must be set to zero to avoid external key violations
         // see: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpht11/html/cpconupdatingdatawithdataadapter.asp
         da.UpdateBatchSize = 0;

         // The builder attaches itself to the adapter and supplies insert, update and delete
         // commands when Update runs; the local b is not read again because that link keeps it in
         // effect.
         if (bGenerateAllCommands)
         {
            // The connection is opened around builder creation only when it was closed, and closed
            // again in finally; a caller's open connection is left open.
            if (SelectCmd.Connection.State != ConnectionState.Open)
            {
               try
               {
                  SelectCmd.Connection.Open();
                  SqlCommandBuilder b = new SqlCommandBuilder(da);
               }
               finally
               {
                  SelectCmd.Connection.Close();
               }
            }
            else
            {
               SqlCommandBuilder b = new SqlCommandBuilder(da);
            }
         }
         // SqlDataAdapter implements IDbDataAdapter, so this cast never yields null.
         return da as IDbDataAdapter;
      }

      
      public System.Data.IDbDataAdapter CreateDataAdapter(System.Data.IDbCommand SelectCmd)
      {
         SqlDataAdapter da = new SqlDataAdapter(SelectCmd as SqlCommand);

         // batchsize must be set to zero to avoid external key violations
         // see: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpht11/html/cpconupdatingdatawithdataadapter.asp
         da.UpdateBatchSize = 0;

         return da as IDbDataAdapter;
      }

      public System.Data.IDbDataAdapter CreateDataAdapter(string sSelectSql,
            bool bGenerateAllCommands)
      {
         // The new command is bound to m_conn and the current transaction before delegating to the
         // command overload.
         SqlCommand cmd = new SqlCommand(sSelectSql, m_conn, m_trans);
         return CreateDataAdapter(cmd, bGenerateAllCommands);
      }

      public System.Data.IDbDataAdapter CreateDataAdapter(string sSelectSql)
      {
         SqlCommand cmd = new SqlCommand(sSelectSql, m_conn, m_trans);
         return CreateDataAdapter(cmd);
      }

      public void SetDataAdapterUpdateBatchSize(System.Data.IDbDataAdapter da, int batchSize)
      {
         // The cast accepts only SqlClient adapters; the value replaces the zero that
         // CreateDataAdapter set.
         SqlDataAdapter adapter = (SqlDataAdapter)da;
         adapter.UpdateBatchSize = batchSize;
      }

      public DataSet FillDataSet(DataAdapterCollection adapters)
      {
         try
         {
            DataSet ds = new DataSet();

            // The state of m_conn, not each adapter's connection, decides whether to open;
            // adapters built here from SQL text share m_conn, so one open covers every Fill,
            // whereas on a closed connection each Fill would open and close it itself.
            if (m_conn.State != ConnectionState.Open)
            {
               try
               {
                  m_conn.Open();

                  // Without table mappings each adapter fills the default table name "Table", so
                  // rows from several adapters land in one table; the overload taking table names
                  // keeps them apart.
                  foreach (SqlDataAdapter da in adapters)
                  {
                     da.Fill(ds);
                  }
               }
               finally
               {
                  m_conn.Close();
               }
            }
            else
            {
               foreach (SqlDataAdapter da in adapters)
               {
                  da.Fill(ds);
               }
            }

            return ds;
         }
         catch (System.Data.SqlClient.SqlException e)
         {
            throw new DataException(e.Message, e);
         }
      }

      public DataSet FillDataSet(IDbDataAdapter adapter)
      {
         try
         {
            DataSet ds = new DataSet();
            // Fill opens and closes the adapter's connection itself when that connection is
            // closed.
            adapter.Fill(ds);
            return ds;
         }
         catch (System.Data.SqlClient.SqlException e)
         {
            throw new DataException(e.Message, e);
         }
      }


      public DataSet FillDataSet(DataAdapterCollection adapters, StringCollection tables)
      {
         try
         {
            DataSet ds = new DataSet();

            if (m_conn.State != ConnectionState.Open)
            {
               try
               {
                  m_conn.Open();

                  // Adapters and table names pair by index and the loop stops at the shorter list;
                  // three adapters with two names fill only two tables.
                  for (int i = 0; i < Math.Min(adapters.Count, tables.Count); i++)
                  {
                     SqlDataAdapter da = (SqlDataAdapter)adapters[i];
                     da.Fill(ds, tables[i]);
                  }

               }
               finally
               {
                  m_conn.Close();
               }
            }
            else
            {
               for (int i = 0; i < Math.Min(adapters.Count, tables.Count); i++)
               {
                  SqlDataAdapter da = (SqlDataAdapter)adapters[i];
                  da.Fill(ds, tables[i]);
               }
            }

            return ds;
         }
         catch (System.Data.SqlClient.SqlException e)
         {
            throw new DataException(e.Message, e);
         }
      }

      public DataSet FillDataSet(IDbDataAdapter adapter, string sTable)
      {
         DataSet ds = new DataSet();
         SqlDataAdapter da = (SqlDataAdapter)adapter;
         // Fills the named table; here a SqlException reaches the caller as it is, without the
         // DataException wrapping.
         da.Fill(ds, sTable);
         return ds;
      }


      public System.Data.DataTable FillDataTable(System.Data.IDbDataAdapter adapter)
      {
         try
         {
            DataTable dt = new DataTable();
            SqlDataAdapter da = (SqlDataAdapter)adapter;
            // A fresh DataTable takes its columns from the result schema.
            da.Fill(dt);
            return dt;
         }
         catch (System.Data.SqlClient.SqlException e)
         {
            throw new DataException(e.Message, e);
         }
      }

      
      public void UpdateDataSet(IDbDataAdapter adapter, DataSet ds)
      {
         try
         {
            // Rows in Added, Modified or Deleted state need the matching command on the adapter,
            // for example from CreateDataAdapter with bGenerateAllCommands set.
            adapter.Update(ds);
         }
         catch (System.Data.SqlClient.SqlException e)
         {
            throw new DataException(e.Message, e);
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
                  m_conn.Open();

                  // Same index pairing as the named FillDataSet; when a transaction keeps the
                  // connection open the other branch runs and the connection is not closed here.
                  for (int i = 0; i < Math.Min(adapters.Count, tables.Count); i++)
                  {
                     SqlDataAdapter da = (SqlDataAdapter)adapters[i];
                     da.Update(ds, tables[i]);
                  }
               }
               finally
               {
                  m_conn.Close();
               }
            }
            else
            {
               for (int i = 0; i < Math.Min(adapters.Count, tables.Count); i++)
               {
                  SqlDataAdapter da = (SqlDataAdapter)adapters[i];
                  da.Update(ds, tables[i]);
               }
            }
         }
         catch (System.Data.SqlClient.SqlException e)
         {
            throw new DataException(e.Message, e);
         }
      }

      public void UpdateDataSet(IDbDataAdapter adapter, string sTable, DataSet ds)
      {
         try
         {
            SqlDataAdapter da = (SqlDataAdapter)adapter;
            // Only the named table of the DataSet is sent to the database.
            da.Update(ds, sTable);
         }
         catch (System.Data.SqlClient.SqlException e)
         {
            throw new DataException(e.Message, e);
         }
      }

      public void UpdateDataTable(IDbDataAdapter adapter, DataTable dt)
      {
          SqlDataAdapter da = (SqlDataAdapter)adapter;
          // SqlException is not translated here and reaches the caller unchanged.
          da.Update(dt);
      }

      public void UpdateDataRows(System.Data.IDbDataAdapter adapter, DataRow[] rows)
      {
         try
         {
            SqlDataAdapter da = (SqlDataAdapter)adapter;
            // Only the given rows are sent, each according to its RowState.
            da.Update(rows);

         }
         catch (System.Data.SqlClient.SqlException e)
         {
            throw new DataException(e.Message, e);
         }
      }


      //
      // SQL abstraction support methods
      //
      
      // parameter handling methods 
      protected string[] GetParamNames(IDbParameter[] parameters)
      {
         // Produces one placeholder text per parameter, in order, for string.Format: a direct SQL
         // expression contributes its Value text verbatim, any other parameter "@" followed by its
         // ToString text.
         string[] sParams = new string[parameters.Length];
         for (int i = 0; i < parameters.Length; i++)
         {
            if (parameters[i].IsDirectSqlExpression)
            {               
               sParams[i] = parameters[i].Value.ToString();
            }
            else
            {
               sParams[i] = "@" + parameters[i].ToString();
            }
         }
         return sParams;
      }

      // helpers - read format
      public IDbCommand CreateQueryCommand(string sSqlTemplate, params IDbParameter[] parameters)
      {
         // The string array from GetParamNames becomes the argument array of string.Format, so {0}
         // is the first parameter's text and {1} the second; a placeholder index beyond the
         // parameter count throws FormatException.
         string sSql = string.Format(sSqlTemplate, GetParamNames(parameters));
         SqlCommand cmd = new SqlCommand(sSql, m_conn, m_trans);
         cmd.CommandType = CommandType.Text;

         // The foreach casts each IDbParameter to ParamDescriptor, so another IDbParameter
         // implementation throws InvalidCastException.
         foreach (ParamDescriptor param_desc in parameters)
         {
            // ExcludeFromQuery = IDbParameter.IsDirectSqlExpression
            // For direct sql expressions we put the expression in the 
            // Value field, other 'Value' fields are ignored
            if (!param_desc.IsDirectSqlExpression)
            {
               SqlParameter cmd_param = new SqlParameter();
               // The "@" is added unconditionally here, unlike CreateProcedureCommand, which keeps
               // a prefix already present.
               cmd_param.ParameterName = "@" + param_desc.ParameterName;
               // DataTypeToSqlDbType throws for DataType values it does not map.
               cmd_param.SqlDbType = DataTypeToSqlDbType(param_desc.DataType);
               cmd_param.Size = param_desc.Size;
               cmd_param.SourceColumn = param_desc.SourceColumn;
               cmd_param.Direction = param_desc.Direction;
               cmd_param.Precision = param_desc.Precision;
               cmd_param.Scale = param_desc.Scale;
               cmd_param.SourceVersion = param_desc.SourceVersion;
               cmd_param.Value = param_desc.Value;

               cmd.Parameters.Add(cmd_param);
            }
         }

         return cmd;
      }

      public IDbCommand CreateQueryCommand(string sSqlTemplate, ParamDescriptorCollection parameters)
      {
         // Copies the collection into an array so the params overload does the work.
         ParamDescriptor[] array_params = new ParamDescriptor[parameters.Count];
         for (int i = 0; i < array_params.Length; i++)
         {
            array_params[i] = (ParamDescriptor)parameters[i];
         }

         return this.CreateQueryCommand(sSqlTemplate, (IDbParameter[])array_params);
      }
      
      public IDbCommand CreateQueryCommand(string sSqlTemplate, string sParamDescriptorXml, params object[] values)
      {
         ParamDescriptorCollection param_descriptors = new ParamDescriptorCollection(sParamDescriptorXml);
         for (int i = 0; i < param_descriptors.Count; i++)
         {
            // Values match descriptors by position; fewer values than descriptors throws
            // IndexOutOfRangeException, and extra values are ignored.
            param_descriptors[i].Value = values[i];
         }
         return this.CreateQueryCommand(sSqlTemplate, param_descriptors);
      }

      public IDbCommand CreateQueryCommand(string sSql)
      {
         // A plain text command without parameters, still bound to m_conn and m_trans.
         SqlCommand cmd = new SqlCommand(sSql, m_conn, m_trans);
         return cmd;
      }

      // stored procedures

      public IProcedureDescriptor ParseProcedureDefinitionSql(string sProcDefSql)
      {
         // Builds a descriptor from procedure or function definition text: the name, the parsed
         // parameter list and, for a function, an added return parameter.
         IProcedureDescriptor proc_descriptor = null;
         int nProcedure, nOpenBrace, nCloseBrace;
         bool procedure = true;
         
         // parse procedure  name & parameters
         //===================================
         //   parse procedure name

         nProcedure = sProcDefSql.ToLower().IndexOf("procedure");
         // The keyword search is case-insensitive and takes the first occurrence; "procedure" is
         // tried first, so text containing both words is handled as a procedure, and nProcedure
         // ends just past the keyword or stays -1 when neither word appears.
         if (nProcedure >= 0)
         {
            nProcedure += "procedure".Length;
         }
         else
         {
            // Clearing this flag routes the definition to AddReturnParam after the parameters are
            // parsed.
            procedure = false;
            nProcedure = sProcDefSql.ToLower().IndexOf("function");
            if (nProcedure >= 0)
            {
               nProcedure += "function".Length;
            }
         }

         // The parameter list runs from the first "(" to the ")" that closes it, past any "(size)"
         // inside. The name is the text between the keyword and "(", with double quotes removed.
         // Example: "create procedure \"p_x\" (a int)" gives the name p_x.
         nOpenBrace = sProcDefSql.IndexOf("(");
         nCloseBrace = ProcedureDescriptor.FindParameterListEnd(sProcDefSql, nOpenBrace);
         // Rejects text with no keyword, no "(", no closing ")", a keyword after the "(" or a ")"
         // before it; the SQL text itself is passed as the exception's parameter name.
         if (nProcedure == -1 || nOpenBrace == -1 || nCloseBrace == -1 || nProcedure > nOpenBrace || nCloseBrace < nOpenBrace)
         {
            throw new ArgumentException("Invalid SQL procedure / function definition format",
                  sProcDefSql);
         }

         proc_descriptor = new ProcedureDescriptor();
         proc_descriptor.ProcedureName = sProcDefSql.Substring(nProcedure, nOpenBrace - nProcedure).Trim();
         proc_descriptor.ProcedureName = proc_descriptor.ProcedureName.Replace("\"", "");

         // The text between the parentheses, trimmed; "()" yields an empty string and ParseParams
         // is not called.
         string sParams = sProcDefSql.Substring(nOpenBrace + 1, nCloseBrace - nOpenBrace - 1).Trim();
         // parse parameters only if any are given
         if (sParams.Length > 0)
         {
            proc_descriptor.ParameterDescriptors = this.ParseParams(sParams);
         }

         if (!procedure)
         {
            // The return type is read from the text after the parameter list's closing
            // parenthesis.
            AddReturnParam(proc_descriptor.ParameterDescriptors, sProcDefSql, nCloseBrace);
         }
         return proc_descriptor;
      }

      protected void AddReturnParam(ParamDescriptorCollection parameters, string sProcDefSql, int nCloseBracket)
      {
         // add 'return' ParamDescriptor for function being parsed
         ParamDescriptor return_param = new ParamDescriptor();
         // Named "return" with ReturnValue direction; CreateProcedureCommand later prefixes it to
         // "@return".
         return_param.ParameterName = "return";
         return_param.Direction = ParameterDirection.ReturnValue;
         string sReturnType = sProcDefSql.Substring(nCloseBracket + 1).Trim();

         // The text after ")" must begin with "returns" or "return" in any case. The first word
         // after it is the type, so "RETURNS varchar as ..." gives varchar.
         if (!sReturnType.ToLower().StartsWith("return"))
         {
            throw new ArgumentException("Return type must be specified for a function", sProcDefSql);
         }

         // The longer keyword is tested first so "returns" leaves no stray "s" in the type.
         sReturnType = sReturnType.Substring(sReturnType.ToLower().StartsWith("returns") ? "returns".Length : "return".Length).Trim();

         // remove as clause
         int nAsClause = sReturnType.IndexOf(" ");
         // Cuts at the first space, so only one type word survives and "int as begin" becomes
         // "int"; a sized type such as "varchar(50)" stays whole and GetParamType does not accept
         // it.
         if (nAsClause != -1)
         {
            sReturnType = sReturnType.Substring(0, nAsClause).Trim();
         }

         return_param.DataType = this.GetParamType(sReturnType);
         if (return_param.DataType == DataType.AnsiString || return_param.DataType == DataType.UnicodeString)
         {
            // String return types get a fixed size of 2000.
            return_param.Size = 2000;
         }

         parameters.Add(return_param);
      }


      protected ParamDescriptorCollection ParseParams(string sParams)
      {
         ParamDescriptorCollection parameters = new ParamDescriptorCollection();

         // DelimitedParamString gets ',' and ' ' as its separators; its Params keys serve as
         // parameter names and its values as type text.
         DelimitedParamString param = new DelimitedParamString(sParams, ',', ' ');

         ParamDescriptor pd;
         foreach (string sParam in param.Params.Keys)
         {
            pd = new ParamDescriptor();

            // A key like "qty(10)" splits into name "qty" and size 10: the text after "(" loses
            // its last character and goes through Convert.ToInt32, which throws on a non-numeric
            // size.
            int nSizeOpenParen = sParam.IndexOf("(");
            if (nSizeOpenParen < 0)
            {
               pd.ParameterName = sParam;
            }
            else
            {
               pd.ParameterName = sParam.Substring(0, nSizeOpenParen);
               string sSize = sParam.Substring(nSizeOpenParen + 1);
               sSize = sSize.Substring(0, sSize.Length - 1).Trim();

               pd.Size = Convert.ToInt32(sSize);
            }
            // The type text is split on space, tab and newline: one word means an input parameter,
            // two words such as "int output" an output parameter typed by the first word, and any
            // other count leaves direction and type at the descriptor's defaults.
            string[] parts = ((string)param.Params[sParam]).Split(new char[] { ' ', '\t', '\n' });
            if (parts.Length == 1)
            {
               pd.Direction = ParameterDirection.Input;
               pd.DataType = this.GetParamType(parts[0]);
               // For string types this 2000 overwrites any size parsed from the name.
               if (pd.DataType == DataType.AnsiString || pd.DataType == DataType.UnicodeString)
               {
                  pd.Size = 2000;
               }
            }
            else if (parts.Length == 2)
            {
               pd.Direction = ParameterDirection.Output;
               pd.DataType = this.GetParamType(parts[0]);
               if (pd.DataType == DataType.AnsiString || pd.DataType == DataType.UnicodeString)
               {
                  pd.Size = 2000;
               }
            }

            parameters.Add(pd);
         }

         return parameters;
      }

      public IDbCommand CreateProcedureCommand(IProcedureDescriptor ProcDescriptor)
      {
         // Delegates with the name and parameter collection, as produced by
         // ParseProcedureDefinitionSql.
         return this.CreateProcedureCommand(ProcDescriptor.ProcedureName,
                                            ProcDescriptor.ParameterDescriptors);

      }

      public IDbCommand CreateProcedureCommand(string sProcName, params IDbParameter[] parameters)
      {
         SqlCommand cmd = new SqlCommand(sProcName, m_conn, m_trans);
         // The command text is the bare procedure name, which SqlClient calls as a stored
         // procedure.
         cmd.CommandType = CommandType.StoredProcedure;

         foreach (ParamDescriptor param_desc in parameters)
         {
            // parameters without a name or of variant type are skipped
            if (param_desc.ParameterName != null
               && param_desc.ParameterName != String.Empty
               && param_desc.DataType != DataType.Recordset)
            {
               SqlParameter cmd_param = new SqlParameter();
               // A name already starting with "@" is kept, so "@id" and "id" both become "@id".
               if (param_desc.ParameterName.StartsWith("@"))
               {
                  cmd_param.ParameterName = param_desc.ParameterName;
               }
               else
               {
                  cmd_param.ParameterName = "@" + param_desc.ParameterName;
               }
               cmd_param.SqlDbType = DataTypeToSqlDbType(param_desc.DataType);
               cmd_param.Size = param_desc.Size;
               cmd_param.SourceColumn = param_desc.SourceColumn;
               cmd_param.Direction = param_desc.Direction;
               cmd_param.Precision = param_desc.Precision;
               cmd_param.Scale = param_desc.Scale;
               cmd_param.SourceVersion = param_desc.SourceVersion;
               cmd_param.Value = param_desc.Value;

               cmd.Parameters.Add(cmd_param);
            }
         }

         return cmd;
      }


      public IDbCommand CreateProcedureCommand(string sProcName, ParamDescriptorCollection parameters)
      {
         // Copies the collection into an array so the params overload does the work.
         ParamDescriptor[] array_params = new ParamDescriptor[parameters.Count];
         for (int i = 0; i < array_params.Length; i++)
         {
            array_params[i] = (ParamDescriptor)parameters[i];
         }
         return this.CreateProcedureCommand(sProcName, (IDbParameter[])array_params);
      }

      public IDbCommand CreateProcedureCommand(string sProcName, string sParamDescriptorXml, params object[] values)
      {
         ParamDescriptorCollection param_descriptors = new ParamDescriptorCollection(sParamDescriptorXml);
         for (int i = 0; i < param_descriptors.Count; i++)
         {
            // Values match descriptors by position, as in the query overload; too few values
            // throws IndexOutOfRangeException.
            param_descriptors[i].Value = values[i];
         }

         return this.CreateProcedureCommand(sProcName, param_descriptors);
      }

      

      // additional data type conversions

      // date formatted to compare to database date value
      public string ToDbDateTimeString(DateTime dt)
      {
         // Produces an SQL expression rather than a value: style 126 parses the ISO 8601 text, the
         // invariant culture keeps digits and separators fixed whatever the thread culture, and
         // fractional seconds are dropped.
         return string.Format("CONVERT(datetime, '{0}', 126)", dt.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
      }

      // database identity functions
      public string CurrentGmtDateFunction
      {
         get
         {
            // Text for embedding in SQL; the server evaluates it, so it reflects the server clock,
            // not the client's.
            return "GETUTCDATE()";
         }
      }

      public string CurrentDateFunction
      {
         get
         {
            return "GETDATE()";
         }
      }

      public string CurrentDatePlusDays(int nDays)
      {
         // Negative counts go back in time: -7 gives "DATEADD(day, -7, GETDATE())", relative to
         // server local time.
         return string.Format("DATEADD(day, {0}, GETDATE())", nDays);
      }

      public string CurrentDatePlusSeconds(int nSeconds)
      {
         // Same pattern in seconds; 3600 gives "DATEADD(second, 3600, GETDATE())".
         return string.Format("DATEADD(second, {0}, GETDATE())", nSeconds);
      }

      public DateTime MinDateTime()
      {
         SqlDateTime sqldt = System.Data.SqlTypes.SqlDateTime.MinValue;
         // The lower bound of the SQL Server datetime type, which lies later than
         // DateTime.MinValue, so this is the smallest value such a column accepts.
         return (DateTime)sqldt.Value;
      }

      public DateTime MaxDateTime()
      {
         SqlDateTime sqldt = System.Data.SqlTypes.SqlDateTime.MaxValue;
         // The upper bound of the SQL Server datetime type, converted to DateTime.
         return (DateTime)sqldt.Value;
      }


      

      public long GenerateUniqueSequenceNumber(string sTableName)
      {
         long lRet;
         // Same open-for-the-call pattern; inside a transaction the connection is open and the
         // insert, select and delete run in it.
         if (m_conn.State != ConnectionState.Open)
         {
            try
            {
               m_conn.Open();
               lRet = this.CreateUniqueSequenceNumberInternal(sTableName);
            }
            finally
            {
               m_conn.Close();
            }
         }
         else
         {
            return this.CreateUniqueSequenceNumberInternal(sTableName);
         }
         return lRet;
      }


      protected long CreateUniqueSequenceNumberInternal(string sTableName)
      {
         // A fresh GUID, split by Integer128 into High and Low, tags the inserted row so the
         // following select finds exactly that row.
         Integer128 guid = new Integer128(Guid.NewGuid());
         // The table needs guid_high and guid_low columns plus an id column the insert does not
         // supply; one batch inserts the marker row, reads its id and deletes the row again, with
         // the table name joined in as text.
         string sSql = "insert into " + sTableName + " (guid_high, guid_low) values({0},{1});"
            + "select id from " + sTableName + " where guid_high={2} and guid_low={3};"
            + "delete from " + sTableName + " where guid_high={4} and guid_low={5}";
         // Each placeholder gets its own descriptor because CreateQueryCommand adds one
         // SqlParameter per descriptor; the six are added in placeholder order {0} to {5}.
         ParamDescriptorCollection param_descriptors = new ParamDescriptorCollection();
         param_descriptors.Add(
              new ParamDescriptor("insGuidHigh", DataType.Long, ParameterDirection.Input, 8, guid.High));
         param_descriptors.Add(
              new ParamDescriptor("insGuidLow", DataType.Long, ParameterDirection.Input, 8, guid.Low));
         param_descriptors.Add(
              new ParamDescriptor("selGuidHigh", DataType.Long, ParameterDirection.Input, 8, guid.High));
         param_descriptors.Add(
              new ParamDescriptor("selGuidLow", DataType.Long, ParameterDirection.Input, 8, guid.Low));
         param_descriptors.Add(
              new ParamDescriptor("delGuidHigh", DataType.Long, ParameterDirection.Input, 8, guid.High));
         param_descriptors.Add(
              new ParamDescriptor("delGuidLow", DataType.Long, ParameterDirection.Input, 8, guid.Low));

         IDbCommand cmd = this.CreateQueryCommand(sSql, param_descriptors);
         

         // ExecuteScalar reads the first column of the first row of the first result set; the
         // insert returns none, so the value comes from the select, and no open happens because
         // m_conn is already open.
         object scalar = this.ExecuteScalar(cmd);

         // A null result, when no row matched, converts to 0.
         return Convert.ToInt64(scalar);
      }


      protected DataType GetParamType(string sSqlType)
      {
         DataType type;

         // Case-insensitive match over six names only; "long" is accepted, and anything else,
         // including bigint or nvarchar, throws a plain Exception.
         if (sSqlType.ToLower() == "varchar")
         {
            type = DataType.AnsiString;
         }
         else if (sSqlType.ToLower() == "char")
         {
            type = DataType.AnsiStringFixedLength;
         }
         else if (sSqlType.ToLower() == "float")
         {
            type = DataType.Double;
         }
         else if (sSqlType.ToLower() == "int")
         {
            type = DataType.Int;
         }
         else if (sSqlType.ToLower() == "long")
         {
            type = DataType.Long;
         }
         else if (sSqlType.ToLower() == "datetime")
         {
            type = DataType.DateTime;
         }
         else
         {
            throw new Exception("Unsupported data type: " + sSqlType);
         }

         return type;
      }

      // data type conversion methods      
      public string GetDataType(DataType type)
      {
         // Recordset maps to Variant and is reported as an empty string; other types give the enum
         // name, so DataType.AnsiString gives "VarChar".
         SqlDbType sqlDataType = DataTypeToSqlDbType(type);
         if (sqlDataType == SqlDbType.Variant)
         {
            return string.Empty;
         }
         return sqlDataType.ToString();
      }

      public bool IsDbException(Exception ex)
      {
         // Only SqlException counts; the DataException wrappers thrown by this class's methods
         // return false.
         if (ex is System.Data.SqlClient.SqlException)
         {
            return true;
         }
         return false;
      }
      

      /// <summary>
      /// Char and UnicodeChar share targets with the fixed-length strings, Binary becomes Image and
      /// Recordset becomes Variant, the value GetDataType reports as no type.
      /// </summary>
      protected System.Data.SqlDbType DataTypeToSqlDbType(DataType type)
      {
         switch (type)
         {
            case DataType.AnsiStringFixedLength:
               return System.Data.SqlDbType.Char;
            case DataType.UnicodeStringFixedLength:
               return System.Data.SqlDbType.NChar;
            case DataType.AnsiString:
               return System.Data.SqlDbType.VarChar;
            case DataType.UnicodeString:
               return System.Data.SqlDbType.NVarChar;
            case DataType.Char:
               return System.Data.SqlDbType.Char;
            case DataType.UnicodeChar:
               return System.Data.SqlDbType.NChar;
            case DataType.Text:
               return System.Data.SqlDbType.Text;
            case DataType.UnicodeText:
               return System.Data.SqlDbType.NText;
            case DataType.Binary:
               return System.Data.SqlDbType.Image;
            case DataType.Boolean:
               return System.Data.SqlDbType.Bit;
            case DataType.Byte:
               return System.Data.SqlDbType.TinyInt;
            case DataType.DateTime:
               return System.Data.SqlDbType.DateTime;
            case DataType.Double:
               return System.Data.SqlDbType.Float;
            case DataType.Decimal:
               return System.Data.SqlDbType.Decimal;
            case DataType.Int:
               return System.Data.SqlDbType.Int;
            case DataType.Long:
               return System.Data.SqlDbType.BigInt;
            case DataType.Recordset:
               return System.Data.SqlDbType.Variant;
            case DataType.UniqueIdentifier:
               return System.Data.SqlDbType.UniqueIdentifier;
            case DataType.Xml:
               return System.Data.SqlDbType.Xml;
            default:
               // Any DataType not listed throws ArgumentException with the type name as parameter
               // name.
               throw new ArgumentException("Unsupported data type", type.ToString());
         }
      }

      protected System.Data.SqlDbType StringToSqlDbType(string sDataType)
      {
         // Case-insensitive parse, so "ansistring" works; an unknown name throws ArgumentException
         // from Enum.Parse.
         DataType type = (DataType)Enum.Parse(typeof(DataType), sDataType, true);
         return DataTypeToSqlDbType(type);
      }

      // Transaction management methods
      public IDbTransaction BeginTransaction()
      {
         // One transaction per instance: a second begin before commit or rollback throws.
         if (m_trans != null)
         {
            throw new DataException("Transaction already began");
         }
         if (m_conn == null)
         {
            throw new DataException("Connection must exist before transaction is created");
         }
         // The caller opens the connection first; while it stays open the helpers take their
         // already-open branches and never close it mid-transaction.
         if (m_conn.State != ConnectionState.Open)
         {
            throw new DataException("Connection must be open before transaction is created");
         }
         // Stored in m_trans so every command, adapter and bulk copy created afterwards is
         // enlisted; commands created before this call are not.
         return m_trans = m_conn.BeginTransaction();
      }

      public void CommitTransaction()
      {
         if (m_trans == null)
         {
            throw new DataException("Transaction does not exist");
         }
         // m_trans is cleared only after Commit returns; if Commit throws, it still refers to the
         // transaction.
         m_trans.Commit();

         m_trans = null;
      }

      public void RollbackTransaction()
      {
         if (m_trans == null)
         {
            throw new DataException("Transaction does not exist");
         }
         // m_trans is cleared only after Rollback returns, which allows a new BeginTransaction.
         m_trans.Rollback();

         m_trans = null;
      }

      public IDbTransaction Transaction
      {
         get
         {
            // Null when no transaction is pending.
            return m_trans;
         }
      }

      
      #region IDisposable Members

      public void Dispose()
      {
         if (m_conn != null)
         {
            // rollback transaction if open
            if (m_conn.State == ConnectionState.Open && m_trans != null)
            {
               // A pending transaction on an open connection is rolled back before closing, so
               // uncommitted work is discarded.
               m_trans.Rollback();
            }

            // Close on an already closed SqlConnection does nothing.
            m_conn.Close();
         }
      }

      #endregion

      
      #region IConfigurationObject Members

      public IConfigurationView GetView(bool bEditable)
      {
         // No configuration view is offered; the result is always null.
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

      public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
      {
         // Reverses Initialize: the stored connection string is split back into parameter elements
         // under a connection_string element.
         XmlElement section = config_factory.GetEmptyConfigurationSectionElement();
         XmlDocument doc = section.OwnerDocument;

         // add our connection string to the configuration section
         XmlElement connection_string = doc.CreateElement("connection_string");
         section.AppendChild(connection_string);

         string[] pairs = m_sConnectionString.Split(';');
         foreach (string pair in pairs)
         {
            // Splits on the first "=" only, so a value containing "=" survives; the empty piece
            // after the trailing ";" has no "=" and is skipped.
            string[] part = pair.Split(new char[]{'='}, 2);
            if (part.Length == 2)
            {
               XmlElement parameter = doc.CreateElement("parameter");
               connection_string.AppendChild(parameter);

               parameter.SetAttribute("name", part[0].Trim());
               parameter.InnerText = XmlConfig.CDataXml(part[1].Trim());
            }
         }

         return section;
      }

      #endregion

      #region IDb Members


      public bool CanBulkCopy
      {
          // Always true for this provider.
          get { return true; }
      }
      public long BulkCopy(string sDestinationTable, DataTable srcTable, int nTimeoutSec)
      {
          // batchSize 0 makes SqlBulkCopy send all rows in a single batch.
          return BulkCopy(sDestinationTable, srcTable, 0, nTimeoutSec);
      }

      public long BulkCopy(string sDestinationTable, DataTable srcTable, int batchSize, int nTimeoutSec)
      {
          long lRet;
          // Same open-for-the-call pattern as the other helpers; an open connection, for example
          // inside a transaction, is left open.
          if (m_conn.State != ConnectionState.Open)
          {
              try
              {
                  m_conn.Open();
                  lRet = this.DoBulkCopy(sDestinationTable, srcTable, batchSize, nTimeoutSec);
              }
              finally
              {
                  m_conn.Close();
              }
          }
          else
          {
              return this.DoBulkCopy(sDestinationTable, srcTable, batchSize, nTimeoutSec);
          }
          return lRet;
      }

      public long BulkCopy(string sDestinationTable, DataRowCollection rows, int nTimeoutSec)
      {
          return BulkCopy(sDestinationTable, rows, 0, nTimeoutSec);
      }
      public long BulkCopy(string sDestinationTable, DataRowCollection rows, int batchSize, int nTimeoutSec)
      {
          long lRet;
          // Same open-for-the-call pattern as the DataTable overload.
          if (m_conn.State != ConnectionState.Open)
          {
              try
              {
                  m_conn.Open();
                  lRet = this.DoBulkCopy(sDestinationTable, rows, batchSize, nTimeoutSec);
              }
              finally
              {
                  m_conn.Close();
              }
          }
          else
          {
              return this.DoBulkCopy(sDestinationTable, rows, batchSize, nTimeoutSec);
          }
          return lRet;
      }

      public long BulkCopy(string sDestinationTable, IDataReader reader, int nTimeoutSec)
      {
          return BulkCopy(sDestinationTable, reader, 0, nTimeoutSec);
      }

      public long BulkCopy(string sDestinationTable, IDataReader reader, int batchSize, int nTimeoutSec)
      {
          long lRet;
          // Same open-for-the-call pattern; the reader itself is neither opened nor closed here.
          if (m_conn.State != ConnectionState.Open)
          {
              try
              {
                  m_conn.Open();
                  lRet = this.DoBulkCopy(sDestinationTable, reader, batchSize, nTimeoutSec);
              }
              finally
              {
                  m_conn.Close();
              }
          }
          else
          {
              return this.DoBulkCopy(sDestinationTable, reader, batchSize, nTimeoutSec);
          }
          return lRet;
      }

      /// <summary>
      /// Called by SqlBulkCopy each time NotifyAfter more rows have been copied; the DoBulkCopy
      /// overloads read m_nRowCnt after WriteToServer returns.
      /// </summary>
      protected void bulk_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
      {
         // RowsCopied is cumulative for the current bulk operation
         m_nRowCnt = e.RowsCopied;
      }

      protected long DoBulkCopy(string sDestinationTable, DataTable srcTable, int batchSize, int nTimeoutSec)
      {
          long lRet;
          try
          {
             // lock(this) serializes bulk copies on this instance so one copy's handler cannot
             // overwrite another's count in the shared m_nRowCnt.
             lock (this)
             {
                SqlConnection conn = (SqlConnection)this.Connection;
                // The current transaction is passed so the copy joins it; with m_trans null the
                // copy runs without an external transaction.
                SqlBulkCopy bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, m_trans);
                // With NotifyAfter equal to the row count the event fires once, when all rows are
                // copied, so 500 rows return 500; an empty table sets it to 0, no event fires and
                // the result stays 0.
                bulk.NotifyAfter = srcTable.Rows.Count;
                bulk.SqlRowsCopied += new System.Data.SqlClient.SqlRowsCopiedEventHandler(bulk_SqlRowsCopied);
                bulk.DestinationTableName = sDestinationTable;
                // Timeout in seconds; 0 means no limit for SqlBulkCopy.
                bulk.BulkCopyTimeout = nTimeoutSec;
                // With batchSize 100 and 250 rows the server receives batches of 100, 100 and 50;
                // 0 sends them all at once.
                bulk.BatchSize = batchSize;
                m_nRowCnt = 0;
                bulk.WriteToServer(srcTable);
                lRet = m_nRowCnt;
             }
          }
          catch (System.Data.SqlClient.SqlException e)
          {
              throw new DataException(e.Message, e);
          }
          return lRet;
      }

      protected long DoBulkCopy(string sDestinationTable, DataRowCollection rows, int batchSize, int nTimeoutSec)
      {
          long lRet;
          try
          {
             // WriteToServer takes a DataRow array, so the collection is copied into one first.
             DataRow[] temp = new DataRow[rows.Count];
             for (int i = 0; i < rows.Count; i++)
             {
                temp[i] = rows[i];
             }

             lock (this)
             {
                SqlConnection conn = (SqlConnection)this.Connection;
                SqlBulkCopy bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, m_trans);
                // As in the DataTable overload, the event fires once when the last row is copied.
                bulk.NotifyAfter = rows.Count;
                bulk.SqlRowsCopied += new System.Data.SqlClient.SqlRowsCopiedEventHandler(bulk_SqlRowsCopied);
                bulk.DestinationTableName = sDestinationTable;
                bulk.BulkCopyTimeout = nTimeoutSec;
                bulk.BatchSize = batchSize;
                m_nRowCnt = 0;
                bulk.WriteToServer(temp);

                lRet = m_nRowCnt;
             }
          }
          catch (System.Data.SqlClient.SqlException e)
          {
              throw new DataException(e.Message, e);
          }
          return lRet;
      }

      protected long DoBulkCopy(string sDestinationTable, IDataReader reader, int batchSize, int nTimeoutSec)
      {
          long lRet;
          try
          {
              lock (this)
              {
                  SqlConnection conn = (SqlConnection)this.Connection;
                  SqlBulkCopy bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, m_trans);
                  // A reader's row count is not known in advance, so the event fires after every
                  // row and the last total is kept, at the cost of one callback per row.
                  bulk.NotifyAfter = 1;
                  bulk.SqlRowsCopied += new System.Data.SqlClient.SqlRowsCopiedEventHandler(bulk_SqlRowsCopied);
                  bulk.DestinationTableName = sDestinationTable;
                  bulk.BulkCopyTimeout = nTimeoutSec;
                  bulk.BatchSize = batchSize;
                  m_nRowCnt = 0;
                  bulk.WriteToServer(reader);

                  lRet = m_nRowCnt;
              }
          }
          catch (System.Data.SqlClient.SqlException e)
          {
              throw new DataException(e.Message, e);
          }
          return lRet;
      }

      #endregion
   }
}
