/*
 * xUnit checks of RALLAVIO.Data that need no database server: no command is executed and no
 * connection opened. SqlServer and Oracle build databases through DbFactory from an assembly path,
 * a class name and a connection string; ParamXml supplies two shared parameter descriptors. The
 * checks cover factory creation, building commands from templates and descriptors, parsing
 * procedure definitions, top-N wrappers, date expressions and type names, typed row reading,
 * parameter helpers and SqlStatementFactory. The three provider classes are all named Database, so
 * aliases tell them apart.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.Linq;
using System.Xml;
using RALLAVIO.Configuration;
using RALLAVIO.Data;
using Xunit;
using SqlServerDb = RALLAVIO.Data.SqlServerDatabase.Database;
using OracleDb = RALLAVIO.Data.OracleDatabase.Database;
using AccessDb = RALLAVIO.Data.MicrosoftAccessDatabase.Database;

/// <summary>
/// What runs without a database server: no command here is executed and no connection is opened.
/// </summary>
public class DataTests
{
	/// <summary>
	/// DbFactory and the XML below load these provider assemblies by file path.
	/// </summary>
	static readonly string SqlServerAssembly = typeof(SqlServerDb).Assembly.Location;
	static readonly string OracleAssembly = typeof(OracleDb).Assembly.Location;
	/// <summary>
	/// id is an Int input parameter; name is a 40-character Unicode output parameter bound to
	/// source column nm. Values passed with it fill the descriptors in this order.
	/// </summary>
	const string ParamXml = "<param_descriptors><param_descriptor name='id' type='Int' direction='Input'/>" +
		"<param_descriptor name='name' type='UnicodeString' direction='Output' size='40' source_column='nm'/></param_descriptors>";

	static IDb SqlServer()
	{
		// Given without a trailing semicolon, the string comes back with one.
		return DbFactory.CreateDatabase(SqlServerAssembly, "RALLAVIO.Data.SqlServerDatabase.Database", "Data Source=srv;Initial Catalog=db");
	}

	static IDb Oracle()
	{
		return DbFactory.CreateDatabase(OracleAssembly, "RALLAVIO.Data.OracleDatabase.Database", "Data Source=orcl;User Id=u");
	}

	[Fact]
	public void DbFactoryCreatesTheConfiguredDatabases()
	{
		using (TempDir dir = new TempDir())
		{
			string file = dir.Write("Databases.xml", string.Format(@"<configuration>
  <database id='main' assembly='{0}' class='RALLAVIO.Data.SqlServerDatabase.Database'><configuration_section>
    <connection_string><parameter id='Data Source'>srv</parameter><parameter id='Initial Catalog'>db</parameter></connection_string></configuration_section></database>
  <database id='ora'><assembly>{1}</assembly><class>RALLAVIO.Data.OracleDatabase.Database</class><configuration_section>
    <connection_string><parameter id='Data Source'>orcl</parameter></connection_string></configuration_section></database>
</configuration>", SqlServerAssembly, OracleAssembly));

			IDb main = DbFactory.CreateDatabase(file, "/configuration/database[@id='main']");
			Assert.IsType<SqlServerDb>(main);
			Assert.Equal("main", ((IConfigurationObject)main).Id);
			Assert.Equal("Data Source=srv;Initial Catalog=db;", main.Connection.ConnectionString);
			// The SQL Server class reports this resource version.
			Assert.Equal("sql_server_2005", main.ResourceVersion);

			XmlConfig config = new XmlConfig(file);
			IDb ora = DbFactory.CreateDatabase(config, "/configuration/database[@id='ora']");
			Assert.Equal("ora", ((IConfigurationObject)ora).Id);
			Assert.Equal(":", ora.ParameterPrefix);
			Assert.IsType<OracleConnection>(ora.Connection);

			// A third argument replaces the configured connection string.
			IDb other = DbFactory.CreateDatabase(config, "/configuration/database[@id='ora']", "Data Source=other;User Id=me;");
			Assert.Equal("Data Source=other;User Id=me;", ((OracleConnection)other.Connection).ConnectionString);
			Assert.Equal("Data Source=srv;Initial Catalog=db;", SqlServer().Connection.ConnectionString);
			// Access is checked by type alone, since no Access entry is configured.
			Assert.True(typeof(IConfigurationObject).IsAssignableFrom(typeof(AccessDb)));
		}
	}

	[Fact]
	public void QueryCommandsAreBuiltFromTemplatesAndDescriptors()
	{
		IDb db = SqlServer();
		// Each {n} becomes the prefixed parameter name; a descriptor built from a function text is
		// put into the SQL as is and adds no parameter, so only @id is created.
		IDbCommand cmd = db.CreateQueryCommand("select * from t where id={0} and at<{1}",
			new ParamDescriptor("id", DataType.Int, ParameterDirection.Input, 4, 7), new ParamDescriptor("now", db.CurrentDateFunction));
		Assert.Equal("select * from t where id=@id and at<GETDATE()", cmd.CommandText);
		SqlParameter id = (SqlParameter)cmd.Parameters[0];
		Assert.Equal(new object[] { "@id", SqlDbType.Int, 7 }, new object[] { id.ParameterName, id.SqlDbType, id.Value });
		Assert.Single(cmd.Parameters);

		// Values 3 and "x" fill the ParamXml descriptors in order; {1} and {0} may appear in any
		// order in the template.
		cmd = db.CreateQueryCommand("update t set name={1} where id={0}", ParamXml, 3, "x");
		Assert.Equal("update t set name=@name where id=@id", cmd.CommandText);
		SqlParameter name = (SqlParameter)cmd.Parameters["@name"];
		Assert.Equal(new object[] { SqlDbType.NVarChar, ParameterDirection.Output, 40, "x", "nm" }, new object[] { name.SqlDbType, name.Direction, name.Size, name.Value, name.SourceColumn });
		// Parameters can be set by index or by name without the prefix.
		db.SetCommandParameterValue(cmd, 0, 9);
		db.SetCommandParameterValue(cmd, "name", "y");
		Assert.Equal(9, ((IDataParameter)cmd.Parameters["@id"]).Value);
		Assert.Equal("y", name.Value);

		IDb ora = Oracle();
		// The same descriptors on Oracle use the ":" prefix and the OracleType NVarChar.
		cmd = ora.CreateQueryCommand("select * from t where id={0} and name={1}", ParamXml, 3, "x");
		Assert.Equal("select * from t where id=:id and name=:name", cmd.CommandText);
		ora.SetCommandParameterValue(cmd, "name", "z");
		Assert.Equal(OracleType.NVarChar, ((OracleParameter)cmd.Parameters[":name"]).OracleType);
		Assert.Equal("nm", ((OracleParameter)cmd.Parameters[":name"]).SourceColumn);
		Assert.Equal("z", ((IDataParameter)cmd.Parameters[":name"]).Value);
	}

	[Fact]
	public void ProcedureDefinitionsAreParsedWithSizesIntoCommands()
	{
		IDb db = SqlServer();
		// The quoted name loses its quotes, a (n) after a parameter name gives its size, and out
		// marks an output parameter; the sizes come out as 2000 for the varchar, 8 for the int and
		// 0 for the datetime.
		IProcedureDescriptor proc = db.ParseProcedureDefinitionSql("create procedure \"p_save\" (code(10) varchar, total(8) int out, at datetime) as begin end");
		Assert.Equal("p_save", proc.ProcedureName);
		ParamDescriptorCollection ps = proc.ParameterDescriptors;
		Assert.Equal(new[] { "code", "total", "at" }, Enumerable.Range(0, ps.Count).Select(i => ps[i].ParameterName));
		Assert.Equal(new[] { DataType.AnsiString, DataType.Int, DataType.DateTime }, Enumerable.Range(0, ps.Count).Select(i => ps[i].DataType).ToArray());
		Assert.Equal(new[] { 2000, 8, 0 }, Enumerable.Range(0, ps.Count).Select(i => ps[i].Size));
		Assert.Equal(ParameterDirection.Output, ps["total"].Direction);

		IDbCommand cmd = db.CreateProcedureCommand(proc);
		Assert.Equal(CommandType.StoredProcedure, cmd.CommandType);
		Assert.Equal("@total", ((SqlParameter)cmd.Parameters[1]).ParameterName);

		// A function gains a parameter named return with direction ReturnValue; both "return" and
		// upper-case "RETURNS" are accepted.
		IProcedureDescriptor func = db.ParseProcedureDefinitionSql("create function f_name (id(4) int) return varchar as begin end");
		ParamDescriptor ret = func.ParameterDescriptors["return"];
		Assert.Equal(new object[] { DataType.AnsiString, ParameterDirection.ReturnValue, 2000 }, new object[] { ret.DataType, ret.Direction, ret.Size });
		Assert.Equal(4, func.ParameterDescriptors["id"].Size);
		Assert.Equal(DataType.Int, db.ParseProcedureDefinitionSql("CREATE FUNCTION f_count (id int) RETURNS int AS BEGIN END").ParameterDescriptors["return"].DataType);
		// Text that is not a procedure or function, and a function with no return clause, both
		// throw ArgumentException.
		Assert.Throws<ArgumentException>(() => db.ParseProcedureDefinitionSql("create table t (a int)"));
		Assert.Throws<ArgumentException>(() => db.ParseProcedureDefinitionSql("create function f (a int) as begin end"));

		IDb ora = Oracle();
		// Oracle style: IN, OUT and IN OUT set the direction, NUMBER maps to Double, INT to Int,
		// VARCHAR2 to AnsiString and DATE to DateTime.
		IProcedureDescriptor oproc = ora.ParseProcedureDefinitionSql("PROCEDURE \"P_ADD\" (\"Code\"(10) IN VARCHAR2, \"Total\" OUT NUMBER, \"Sum\" IN OUT INT, \"At\" IN DATE)");
		Assert.Equal("P_ADD", oproc.ProcedureName);
		ParamDescriptorCollection ops = oproc.ParameterDescriptors;
		Assert.Equal(4, ops.Count);
		Assert.Equal(new[] { ParameterDirection.Input, ParameterDirection.Output, ParameterDirection.InputOutput, ParameterDirection.Input },
			Enumerable.Range(0, 4).Select(i => ops[i].Direction).ToArray());
		Assert.Equal(new[] { DataType.AnsiString, DataType.Double, DataType.Int, DataType.DateTime }, Enumerable.Range(0, 4).Select(i => ops[i].DataType).ToArray());
		ParamDescriptorCollection ofunc = ora.ParseProcedureDefinitionSql("FUNCTION BUILDS_Log2 (\"Id\" INT, \"Name\" VARCHAR) RETURN INT;").ParameterDescriptors;
		// Two declared parameters plus the return pseudo-parameter give 3.
		Assert.Equal(3, ofunc.Count);
		Assert.Equal(ParameterDirection.ReturnValue, ofunc["return"].Direction);
		Assert.Equal(DataType.Int, ofunc["return"].DataType);

		IDbCommand ocmd = ora.CreateProcedureCommand(oproc);
		// Quoted Oracle names keep their quotes in the parameter name, so lookups must include
		// them.
		Assert.Equal("\"Total\"", ((OracleParameter)ocmd.Parameters[1]).ParameterName);
		ora.SetCommandParameterValue(ocmd, "\"Total\"", 5);
		Assert.Equal(5, ((IDataParameter)ocmd.Parameters[1]).Value);
		((IDataParameter)ocmd.Parameters[1]).Value = 12.5;
		// The wrapper reads the value set directly on the parameter.
		Assert.Equal(12.5, new DbCommandParamWrapper(ora, ocmd.Parameters).GetDouble("\"Total\""));

		// Access definitions use text, number and memo types with the same size and out syntax.
		IProcedureDescriptor aproc = new AccessDb().ParseProcedureDefinitionSql("procedure q_add (title(50) text, n number out)");
		Assert.Equal(new[] { "title", "n" }, new[] { aproc.ParameterDescriptors[0].ParameterName, aproc.ParameterDescriptors[1].ParameterName });
		Assert.Equal(50, aproc.ParameterDescriptors[0].Size);
		Assert.Equal(ParameterDirection.ReturnValue, new AccessDb().ParseProcedureDefinitionSql("function f (a text) return memo").ParameterDescriptors["return"].Direction);
	}

	[Fact]
	public void TopNCommandsWithAndWithoutAWhere()
	{
		IDb db = SqlServer();
		// The spacing is exact: one space after the condition, then the order clause with its own
		// leading space, hence three spaces before ORDER.
		Assert.Equal("SELECT TOP (5) a, b FROM t WHERE a > 1   ORDER BY a", db.CreateSelectTopNQueryCommand("t", "a, b", "a > 1", " ORDER BY a", 5).CommandText);
		// An empty condition drops the WHERE keyword and leaves a trailing space.
		Assert.Equal("SELECT TOP (5) a FROM t ", db.CreateSelectTopNQueryCommand("t", "a", "", null, 5).CommandText);
		// A whole query is wrapped as a subquery with an alias that begins with tbl_.
		Assert.StartsWith("SELECT TOP (3) * FROM (select a from t) AS tbl_", db.CreateSelectTopNQueryCommand("select a from t", 3).CommandText);

		IDb ora = Oracle();
		// Oracle wraps the select and limits it with ROWNUM instead of TOP.
		Assert.Equal("SELECT * FROM (SELECT name, sal FROM emp WHERE sal > 1000  ORDER BY sal DESC) WHERE ROWNUM <= 5",
			ora.CreateSelectTopNQueryCommand("emp", "name, sal", "sal > 1000", " ORDER BY sal DESC", 5).CommandText);
		// A condition of only spaces is treated as empty.
		Assert.Equal("SELECT * FROM (SELECT a FROM t ) WHERE ROWNUM <= 10", ora.CreateSelectTopNQueryCommand("t", "a", " ", null, 10).CommandText);

		foreach (IDb each in new[] { db, ora })
		{
			IDbCommand select = each.CreateQueryCommand("select * from t where id={0} and name={1}", ParamXml, 3, "x");
			// The top-N command gets its own copy of the parameters: the new one has both, and the
			// original still has two.
			IDbCommand top = each.CreateSelectTopNQueryCommand(select, 2);
			Assert.Equal(2, top.Parameters.Count);
			Assert.Equal("x", ((IDataParameter)top.Parameters[1]).Value);
			Assert.Equal(2, select.Parameters.Count);
		}
	}

	[Fact]
	public void DateFunctionsTypeNamesAndDbExceptions()
	{
		IDb db = SqlServer();
		// SQL Server shifts GETDATE() with DATEADD; Oracle adds days to SYSDATE and turns seconds
		// into a fraction of a day, as in (60/3600/24).
		Assert.Equal("DATEADD(day, -3, GETDATE())", db.CurrentDatePlusDays(-3));
		Assert.Equal("DATEADD(second, 30, GETDATE())", db.CurrentDatePlusSeconds(30));
		Assert.Equal("GETUTCDATE()", db.CurrentGmtDateFunction);
		// The lowest value of the SQL Server datetime type.
		Assert.Equal(new DateTime(1753, 1, 1), db.MinDateTime());
		Assert.Equal(9999, db.MaxDateTime().Year);
		IDb ora = Oracle();
		Assert.Equal("SYSDATE +  2 ", ora.CurrentDatePlusDays(2));
		Assert.Equal("SYSDATE + (60/3600/24) ", ora.CurrentDatePlusSeconds(60));
		Assert.True(ora.MinDateTime() < ora.MaxDateTime());
		AccessDb access = new AccessDb();
		Assert.Equal(new DateTime(1900, 1, 1), access.MinDateTime());
		Assert.Equal("#2001-02-03 04:05:06#", access.ToDbDateTimeString(new DateTime(2001, 2, 3, 4, 5, 6)));
		Assert.Equal(new[] { "Now()", "DateAdd('d', -3, Now())", "DateAdd('s', 30, Now())" }, new[] { access.CurrentDateFunction, access.CurrentDatePlusDays(-3), access.CurrentDatePlusSeconds(30) });
		// Access has no UTC function here, so the expression is a # literal of the current UTC
		// time taken when it is read.
		Assert.StartsWith("#" + DateTime.UtcNow.ToString("yyyy-MM-dd"), access.CurrentGmtDateFunction);
		// Style 126 of CONVERT is the ISO 8601 form with a T between date and time.
		Assert.Equal("CONVERT(datetime, '2001-02-03T04:05:06', 126)", db.ToDbDateTimeString(new DateTime(2001, 2, 3, 4, 5, 6)));

		// Every DataType has a name on SQL Server; Xml is left out for Oracle and Access.
		foreach (DataType type in Enum.GetValues(typeof(DataType)))
		{
			Assert.NotNull(db.GetDataType(type));
			if (type != DataType.Xml)
				Assert.NotEmpty(ora.GetDataType(type));
			if (type != DataType.Xml)
				Assert.NotNull(access.GetDataType(type));
		}
		Assert.Equal("NVarChar", db.GetDataType(DataType.UnicodeString));
		// Recordset has no SQL Server type name and maps to an empty string, while Oracle uses
		// Cursor.
		Assert.Equal(string.Empty, db.GetDataType(DataType.Recordset));
		Assert.Equal("Cursor", ora.GetDataType(DataType.Recordset));
		Assert.Equal("VarWChar", access.GetDataType(DataType.UnicodeString));
		Assert.Throws<ArgumentException>(() => ora.GetDataType(DataType.Xml));
		Assert.Equal("Binary", access.GetDataType(DataType.Binary));
		Assert.Equal(new[] { "Guid", "Date" }, new[] { access.GetDataType(DataType.UniqueIdentifier), access.GetDataType(DataType.DateTime) });

		// Exceptions that are not provider exceptions, even a DataException on Oracle, do not
		// count.
		Assert.False(db.IsDbException(new InvalidOperationException()));
		Assert.False(ora.IsDbException(new DataException()));
		Assert.False(access.IsDbException(new Exception()));
	}

	[Fact]
	public void RowsReadTypedValuesWithDefaults()
	{
		DataTable table = new DataTable();
		table.Columns.Add("n", typeof(int));
		table.Columns.Add("s", typeof(string));
		table.Columns.Add("d", typeof(DateTime));
		table.Columns.Add("flag", typeof(string));
		table.Columns.Add("big", typeof(long));
		table.Columns.Add("money", typeof(decimal));
		table.Rows.Add(5, " text ", new DateTime(2001, 2, 3), "Y", 5000000000L, 1.25m);
		table.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);

		DbRow row = new DbRow(table.Rows[0]);
		// Typed getters read by column name; "Y" reads as true, and the indexer properties give
		// the same values.
		Assert.Equal(5, row.GetInteger("n"));
		Assert.Equal(" text ", row.GetString("s"));
		Assert.Equal(new DateTime(2001, 2, 3), row.DateTimeValue["d"]);
		Assert.True(row.GetBoolean("flag"));
		Assert.Equal(5000000000L, row.LongValue["big"]);
		Assert.Equal(1.25m, row.GetDecimal("money"));
		DbRow empty = new DbRow(table.Rows[1]);
		// DBNull returns the default when one is given; without a default, the getter throws.
		Assert.Equal(9, empty.GetInteger("n", 9));
		Assert.Equal("none", empty.StringValue["s", "none"]);
		Assert.False(empty.GetBoolean("flag", false));
		Assert.Throws<Exception>(() => empty.GetInteger("n"));

		using (IDataReader reader = table.CreateDataReader())
		{
			// The wrapper is made before Read and reads whatever row the reader is on, so it
			// follows each Read.
			DbReaderRow readerRow = new DbReaderRow(reader);
			Assert.True(reader.Read());
			Assert.Equal(5, readerRow.GetInteger("n"));
			// The int column is also read as a double.
			Assert.Equal(2.0, readerRow.GetDouble("n") - 3);
			Assert.True(readerRow.BooleanValue["flag"]);
			Assert.True(reader.Read());
			Assert.Equal(7L, readerRow.GetLong("big", 7));
			Assert.Equal(0.5m, readerRow.GetDecimal("money", 0.5m));
			// The second row is all DBNull, so GetString without a default throws.
			Assert.Throws<Exception>(() => readerRow.GetString("s"));
		}
	}

	[Fact]
	public void ParameterHelpersConvertAndReplace()
	{
		IDb db = SqlServer();
		// DBNull.Value is passed as the value of the name parameter.
		IDbCommand cmd = db.CreateQueryCommand("select {0}, {1}", ParamXml, 3, DBNull.Value);
		DbCommandParamWrapper wrapper = new DbCommandParamWrapper(db, cmd.Parameters);
		// The parameter name works with or without the @ prefix.
		Assert.Equal(3, wrapper.GetInteger("id"));
		Assert.Equal(3, wrapper.GetInteger("@id"));
		// Unlike the row classes, a DBNull parameter without a default reads as null instead of
		// throwing.
		Assert.Null(wrapper.GetString("name"));
		Assert.Equal("none", wrapper.GetString("name", "none"));
		Assert.Null(wrapper.GetDateTime("name"));

		Assert.Equal(typeof(long), DataTypeConverter.ToType(DataType.Long));
		Assert.Equal(typeof(string), DataTypeConverter.ToType(DataType.UnicodeText));
		Assert.Equal(typeof(Guid), DataTypeConverter.ToType(DataType.UniqueIdentifier));
		// Xml has no CLR type here and throws ArgumentException.
		Assert.Throws<ArgumentException>(() => DataTypeConverter.ToType(DataType.Xml));

		ParamDescriptorCollection descriptors = new ParamDescriptorCollection(ParamXml);
		Assert.Equal("nm", descriptors["name"].SourceColumn);
		// Assigning by index replaces the id descriptor in place, so the count stays 2, and the
		// type string Long is parsed to DataType.Long.
		descriptors[0] = new ParamDescriptor("other", "Long", ParameterDirection.Input, 8, 1L);
		Assert.Equal(2, descriptors.Count);
		Assert.Equal(DataType.Long, descriptors[0].DataType);
		// The replaced name no longer exists, and looking it up throws.
		Assert.Throws<ArgumentException>(() => descriptors["id"]);
	}

	[Fact]
	public void SqlStatementFactoryReadsStatementsFromItsDocumentOrAFile()
	{
		using (TempDir dir = new TempDir())
		{
			string dataAssembly = typeof(SqlStatement).Assembly.Location;
			// The sql text has a newline followed by two spaces, and the parameter list mixes
			// commas, semicolons and an empty entry.
			string statements = "<sql_statements><statement id='by_id'><sql>select *\n  from t where id={0}</sql><parameters>id, name;;at</parameters></statement></sql_statements>";
			// Both factories take the statement type by assembly path and class name.
			string section = string.Format("<statement_assembly>{0}</statement_assembly><statement_class>RALLAVIO.Data.SqlStatement</statement_class>", dataAssembly);
			dir.Write("Statements.xml", "<configuration>" + statements + "</configuration>");
			XmlDocument doc = new XmlDocument();
			// The same statements also appear in the main document with the id renamed to own_id,
			// so the two sources can be told apart.
			doc.LoadXml(string.Format(@"<configuration>
  <own assembly='{0}' class='RALLAVIO.Data.SqlStatementFactory'><configuration_section>{1}</configuration_section></own>
  <other assembly='{0}' class='RALLAVIO.Data.SqlStatementFactory'><configuration_section>{1}<sql_statements_file>{2}</sql_statements_file></configuration_section></other>
  {3}
</configuration>", dataAssembly, section, dir["Statements.xml"], statements.Replace("by_id", "own_id")));
			XmlConfig config = new XmlConfig(doc);

			// Without sql_statements_file the factory finds own_id in the document it was
			// configured from.
			SqlStatement own = config.GetObject<SqlStatementFactory>("/configuration/own").GetStatement("own_id");
			// The newline becomes one space, so with the following two spaces there are three
			// between * and from.
			Assert.Equal("select *   from t where id={0}", own.Sql);
			// Both separators split the list, entries are trimmed and the empty one is dropped.
			Assert.Equal(new[] { "id", "name", "at" }, own.Parameters);
			// With sql_statements_file set, statements are read from that file instead.
			SqlStatement fromFile = config.GetObject<SqlStatementFactory>("/configuration/other").GetStatement("by_id");
			Assert.Equal("by_id", fromFile.Id);
			Assert.Equal(own.Sql, fromFile.Sql);
		}
	}
}
