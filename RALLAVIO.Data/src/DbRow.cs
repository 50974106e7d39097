using System;
using System.Data;

namespace RALLAVIO.Data
{
	/// <summary>
	/// Typed, null-aware access to the columns of a DataRow, with the same getters and indexer
	/// wrappers as the reader-based row.
	/// </summary>
	public class DbRow
	{
		protected DataRow m_dr;
		public DbRow(DataRow dr)
		{
			m_dr = dr;

			m_strprop = new StringProperty(this);
			m_intprop = new IntegerProperty(this);
			m_longprop = new LongProperty(this);
			m_dblprop = new DoubleProperty(this);
			m_decprop = new DecimalProperty(this);
			m_dtprop = new DateTimeProperty(this);
			m_boolprop = new BooleanProperty(this);
		}

		public DataRow Row
		{
			get { return m_dr; }
		}

		public bool GetBoolean(string sColumn)
		{
			// DataRow.IsNull throws for an unknown column name, so a missing column is never
			// mistaken for NULL.
			if( m_dr.IsNull(sColumn) )
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			string str = m_dr[sColumn].ToString().Trim();
			// Accepts "0"/"1" and "Y"/"N"/"T"/"F" in any case after trimming; anything else goes
			// to Convert.ToBoolean, which throws on unknown text.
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

		public bool GetBoolean(string sColumn, bool DefaultValue)
		{
			// Only NULL yields the default; a present but unparseable value still throws.
			if( m_dr.IsNull(sColumn))
				return DefaultValue;

			return GetBoolean(sColumn);
		}

		/// <summary>
		/// Indexer wrappers are created once in the constructor and hold a back reference to this
		/// row.
		/// </summary>
		protected BooleanProperty m_boolprop;
		public BooleanProperty BooleanValue
		{
			get { return m_boolprop; }
		}
		public class BooleanProperty
		{
			protected DbRow m_row;
			public BooleanProperty(DbRow row)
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
			if( m_dr.IsNull(sColumn))
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			// A direct cast, so the column's stored value must already be a DateTime.
			return (DateTime)(m_dr[sColumn]);
		}

		public DateTime GetDateTime( string sColumn, DateTime DefaultValue )
		{
			if( m_dr.IsNull(sColumn))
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
			protected DbRow m_row;
			public DateTimeProperty(DbRow row)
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
			if( m_dr.IsNull(sColumn))
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			// The value is converted to text and parsed with the current culture, so a non-string
			// column also goes through ToString first.
			string str = m_dr[sColumn].ToString().Trim();
			return Convert.ToDouble(str);
		}

		public double GetDouble(string sColumn, double DefaultValue)
		{
			if( m_dr.IsNull(sColumn))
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
			protected DbRow m_row;
			public DoubleProperty(DbRow row)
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
			if( m_dr.IsNull(sColumn))
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			string str = m_dr[sColumn].ToString().Trim();
			return Convert.ToDecimal(str);
		}

		public decimal GetDecimal(string sColumn, decimal DefaultValue)
		{
			if( m_dr.IsNull(sColumn))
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
			protected DbRow m_row;
			public DecimalProperty(DbRow row)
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
			if( m_dr.IsNull(sColumn))
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			string str = m_dr[sColumn].ToString().Trim();
			// Values outside the Int32 range throw an overflow exception, and fractional text
			// fails to parse.
			return Convert.ToInt32(str);
		}
		public int GetInteger(string sColumn, int DefaultValue)
		{
			if( m_dr.IsNull(sColumn))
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
			protected DbRow m_row;
			public IntegerProperty(DbRow row)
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
			if( m_dr.IsNull(sColumn))
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			string str = m_dr[sColumn].ToString().Trim();
			// Same parsing rules as GetInteger, but over the Int64 range.
			return Convert.ToInt64(str);
		}

		public long GetLong(string sColumn, long DefaultValue)
		{
			if( m_dr.IsNull(sColumn))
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
			protected DbRow m_row;
			public LongProperty(DbRow row)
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
			if( m_dr.IsNull(sColumn) )
				throw new Exception(string.Format("The value of the column \"{0}\" is NULL",sColumn));

			// Returned untrimmed, unlike the values parsed by the numeric and boolean getters.
			return m_dr[sColumn].ToString();
		}

		public string GetString(string sColumn, string DefaultValue)
		{
			if( m_dr.IsNull(sColumn))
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
			protected DbRow m_row;
			public StringProperty(DbRow row)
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
