using System;
using System.Data;

namespace RALLAVIO.Data
{
	/// <summary>
	/// Typed, null-aware access to the current record of a data reader. Each getter has a form that
	/// throws when the column holds NULL and a form that returns a caller default. The nested
	/// property objects expose the same getters as indexers, for example row.IntegerValue["qty",
	/// 0].
	/// </summary>
	public class DbReaderRow
	{
		protected IDataReader m_rd;

		public DbReaderRow(IDataReader dr)
		{
			// The reader is not advanced or closed here; values always come from whatever record
			// it is on when a getter runs.
			m_rd = dr;

			m_strprop = new StringProperty(this);
			m_intprop = new IntegerProperty(this);
			m_longprop = new LongProperty(this);
			m_dblprop = new DoubleProperty(this);
			m_decprop = new DecimalProperty(this);
			m_dtprop = new DateTimeProperty(this);
			m_boolprop = new BooleanProperty(this);
		}

		public IDataReader Row
		{
			get { return m_rd; }
		}

		/// <summary>
		/// Accepts "0"/"1" and "Y"/"N"/"T"/"F" in any case after trimming; anything else goes to
		/// Convert.ToBoolean, which accepts "True"/"False" and throws on other text.
		/// </summary>
		public bool GetBoolean(string sColumn)
		{
			// Both null and DBNull count as NULL; the column is looked up again for each use, so
			// an unknown name throws from the reader before any conversion.
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value )
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			string str = m_rd[sColumn].ToString().Trim();
			if( str=="0" )
				return false;
			else if( str=="1" )
				return true;
			else if( str.ToUpper()=="Y" )
				return true;
			else if( str.ToUpper()=="N" )
				return false;
			else if( str.ToUpper()=="T" )
				return true;
			else if( str.ToUpper()=="F" )
				return false;
			else
				return Convert.ToBoolean(str);
		}

		/// <summary>
		/// Only NULL yields the default; a present but unparseable value still throws.
		/// </summary>
		public bool GetBoolean(string sColumn, bool DefaultValue)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				return DefaultValue;

			return GetBoolean(sColumn);
		}

		protected BooleanProperty m_boolprop;
		/// <summary>
		/// The same instance is returned on every call; it was created in the constructor.
		/// </summary>
		public BooleanProperty BooleanValue
		{
			get { return m_boolprop; }
		}
		/// <summary>
		/// Indexer wrapper so a column can be read with bracket syntax; it forwards every call to
		/// the owning row.
		/// </summary>
		public class BooleanProperty
		{
			protected DbReaderRow m_row;
			public BooleanProperty(DbReaderRow row)
			{ m_row = row; }

			public bool this[string sColumn]
			{
				get{ return m_row.GetBoolean(sColumn); }
			}
			public bool this[string sColumn, bool default_value]
			{
				get{ return m_row.GetBoolean(sColumn,default_value); }
			}
		}

		public DateTime GetDateTime( string sColumn)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			// A direct cast, not a conversion, so the stored value must already be a DateTime; a
			// string or other type throws an invalid cast exception.
			return (DateTime)(m_rd[sColumn]);
		}

		public DateTime GetDateTime( string sColumn, DateTime DefaultValue )
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				return DefaultValue;

			return GetDateTime(sColumn);
		}

		protected DateTimeProperty m_dtprop;
		public DateTimeProperty DateTimeValue
		{
			get{ return m_dtprop; }
		}
		public class DateTimeProperty
		{
			protected DbReaderRow m_row;
			public DateTimeProperty(DbReaderRow row)
			{ m_row = row; }

			public DateTime this[string sColumn]
			{
				get{ return m_row.GetDateTime(sColumn); }
			}
			public DateTime this[string sColumn, DateTime default_value]
			{
				get{ return m_row.GetDateTime(sColumn,default_value); }
			}
		}

		public double GetDouble(string sColumn)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			// Numbers go through their text form and are parsed with the current culture, so a
			// decimal separator that differs from the culture fails or misparses.
			string str = m_rd[sColumn].ToString().Trim();
			return Convert.ToDouble(str);
		}

		public double GetDouble(string sColumn, double DefaultValue)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				return DefaultValue;

			return GetDouble(sColumn);
		}

		protected DoubleProperty m_dblprop;
		public DoubleProperty DoubleValue
		{
			get{ return m_dblprop; }
		}
		public class DoubleProperty
		{
			protected DbReaderRow m_row;
			public DoubleProperty(DbReaderRow row)
			{ m_row = row; }

			public double this[string sColumn]
			{
				get{ return m_row.GetDouble(sColumn); }
			}
			public double this[string sColumn, double default_value]
			{
				get{ return m_row.GetDouble(sColumn,default_value); }
			}
		}

		public decimal GetDecimal(string sColumn)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			string str = m_rd[sColumn].ToString().Trim();
			// The round trip through text keeps the digits of a decimal column; a value written in
			// exponent notation is rejected by Convert.ToDecimal.
			return Convert.ToDecimal(str);
		}

		public decimal GetDecimal(string sColumn, decimal DefaultValue)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				return DefaultValue;

			return GetDecimal(sColumn);
		}

		protected DecimalProperty m_decprop;
		public DecimalProperty DecimalValue
		{
			get{ return m_decprop; }
		}
		public class DecimalProperty
		{
			protected DbReaderRow m_row;
			public DecimalProperty(DbReaderRow row)
			{ m_row = row; }

			public decimal this[string sColumn]
			{
				get{ return m_row.GetDecimal(sColumn); }
			}
			public decimal this[string sColumn, decimal default_value]
			{
				get{ return m_row.GetDecimal(sColumn,default_value); }
			}
		}

		public int GetInteger(string sColumn)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			string str = m_rd[sColumn].ToString().Trim();
			// Values outside the Int32 range throw an overflow exception, and text with a fraction
			// such as "12.5" fails to parse instead of being rounded.
			return Convert.ToInt32(str);
		}
		public int GetInteger(string sColumn, int DefaultValue)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				return DefaultValue;

			return GetInteger(sColumn);
		}

		protected IntegerProperty m_intprop;
		public IntegerProperty IntegerValue
		{
			get{ return m_intprop; }
		}
		public class IntegerProperty
		{
			protected DbReaderRow m_row;
			public IntegerProperty(DbReaderRow row)
			{ m_row = row; }

			public int this[string sColumn]
			{
				get{ return m_row.GetInteger(sColumn); }
			}
			public int this[string sColumn, int default_value]
			{
				get{ return m_row.GetInteger(sColumn,default_value); }
			}
		}

		public long GetLong(string sColumn)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			string str = m_rd[sColumn].ToString().Trim();
			// Same parsing rules as GetInteger, but over the Int64 range.
			return Convert.ToInt64(str);
		}

		public long GetLong(string sColumn, long DefaultValue)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				return DefaultValue;

			return GetLong(sColumn);
		}

		protected LongProperty m_longprop;
		public LongProperty LongValue
		{
			get{ return m_longprop; }
		}
		public class LongProperty
		{
			protected DbReaderRow m_row;
			public LongProperty(DbReaderRow row)
			{ m_row = row; }

			public long this[string sColumn]
			{
				get{ return m_row.GetLong(sColumn); }
			}
			public long this[string sColumn, long default_value]
			{
				get{ return m_row.GetLong(sColumn,default_value); }
			}
		}

		public string GetString(string sColumn)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			// Not trimmed, unlike the values parsed by the numeric and boolean getters.
			return m_rd[sColumn].ToString();
		}

		public string GetString(string sColumn, string DefaultValue)
		{
			if( m_rd[sColumn]==null || m_rd[sColumn]==System.DBNull.Value)
				return DefaultValue;

			return GetString(sColumn);
		}

		protected StringProperty m_strprop;
		public StringProperty StringValue
		{
			get { return m_strprop; }
		}
		public class StringProperty
		{
			protected DbReaderRow m_row;
			public StringProperty(DbReaderRow row)
			{ m_row = row; }

			public string this[string sColumn]
			{
				get{ return m_row.GetString(sColumn); }
			}
			public string this[string sColumn, string default_value]
			{
				get{ return m_row.GetString(sColumn,default_value); }
			}
		}

	}
}
