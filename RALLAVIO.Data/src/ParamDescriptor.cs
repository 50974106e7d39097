using System;
using System.Xml;
using System.Data;
using RALLAVIO.Configuration;

namespace RALLAVIO.Data
{
	/// <summary>
	/// Describes one command parameter: its name, type, direction, size, precision, scale, source
	/// column, row version and value. It can also stand for a literal SQL expression instead of a
	/// bound value.
	/// </summary>
	public class ParamDescriptor:IDbParameter, IDataParameter
	{
		protected ParameterDirection m_direction;
		protected DataType m_type;
		protected object m_value;
		protected bool m_bNullable;
		protected DataRowVersion m_rowversion;
		protected string m_sName;
		protected string m_sSourceColumn;
		protected int m_nSize;
		protected byte m_nPrecision;
		protected byte m_nScale;
		protected bool m_bDirectSql;

		public ParamDescriptor( string sName,DataType type, ParameterDirection direction, int nSize, object objValue, string sSourceColumn, DataRowVersion RowVersion, bool bNullable, byte nPrecision, byte nScale)
		{
			m_sName = sName;
			m_type = type;
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sSourceColumn;
			m_rowversion = RowVersion;
			m_bNullable = bNullable;
			m_nPrecision = nPrecision;
			m_nScale = nScale;
		}
		public ParamDescriptor( string sName, string sType, ParameterDirection direction, int nSize, object objValue, string sSourceColumn, DataRowVersion RowVersion, bool bNullable, byte nPrecision, byte nScale)
		{
			m_sName = sName;
			// The type name is matched to the enum case-insensitively; an unknown name throws
			// ArgumentException.
			m_type = (DataType)Enum.Parse(typeof(DataType),sType,true);
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sSourceColumn;
			m_rowversion = RowVersion;
			m_bNullable = bNullable;
			m_nPrecision = nPrecision;
			m_nScale = nScale;
		}

		public ParamDescriptor( string sName, DataType type, ParameterDirection direction, int nSize, object objValue, string sSourceColumn, DataRowVersion RowVersion, bool bNullable, byte nPrecision)
		{
			m_sName = sName;
			m_type = type;
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sSourceColumn;
			m_rowversion = RowVersion;
			m_bNullable = bNullable;
			m_nPrecision = nPrecision;
			// Forms that omit trailing arguments fill them with fixed defaults: scale and
			// precision 0, nullable true, row version Current.
			m_nScale = 0;
		}
		public ParamDescriptor( string sName, string sType, ParameterDirection direction, int nSize, object objValue, string sSourceColumn, DataRowVersion RowVersion, bool bNullable, byte nPrecision)
		{
			m_sName = sName;
			m_type = (DataType)Enum.Parse(typeof(DataType),sType,true);
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sSourceColumn;
			m_rowversion = RowVersion;
			m_bNullable = bNullable;
			m_nPrecision = nPrecision;
			m_nScale = 0;
		}

		public ParamDescriptor( string sName, DataType type, ParameterDirection direction, int nSize, object objValue, string sSourceColumn, DataRowVersion RowVersion, bool bNullable)
		{
			m_sName = sName;
			m_type = type;
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sSourceColumn;
			m_rowversion = RowVersion;
			m_bNullable = bNullable;
			m_nPrecision = 0;
			m_nScale = 0;
		}
		public ParamDescriptor( string sName, string sType, ParameterDirection direction, int nSize, object objValue, string sSourceColumn, DataRowVersion RowVersion, bool bNullable)
		{
			m_sName = sName;
			m_type = (DataType)Enum.Parse(typeof(DataType),sType,true);
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sSourceColumn;
			m_rowversion = RowVersion;
			m_bNullable = bNullable;
			m_nPrecision = 0;
			m_nScale = 0;
		}

		public ParamDescriptor( string sName, string sType, ParameterDirection direction, int nSize, object objValue, string sSourceColumn, DataRowVersion RowVersion)
		{
			m_sName = sName;
			m_type = (DataType)Enum.Parse(typeof(DataType),sType,true);
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sSourceColumn;
			m_rowversion = RowVersion;
			m_bNullable = true;
			m_nPrecision = 0;
			m_nScale = 0;
		}
		public ParamDescriptor( string sName, DataType type, ParameterDirection direction, int nSize, object objValue, string sSourceColumn, DataRowVersion RowVersion)
		{
			m_sName = sName;
			m_type = type;
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sSourceColumn;
			m_rowversion = RowVersion;
			m_bNullable = true;
			m_nPrecision = 0;
			m_nScale = 0;
		}

		public ParamDescriptor( string sName, string sType, ParameterDirection direction, int nSize, object objValue, string sSourceColumn)
		{
			m_sName = sName;
			m_type = (DataType)Enum.Parse(typeof(DataType),sType,true);
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sSourceColumn;
			m_rowversion = DataRowVersion.Current;
			m_bNullable = true;
			m_nPrecision = 0;
			m_nScale = 0;
		}

		public ParamDescriptor( string sName, DataType type, ParameterDirection direction, int nSize, object objValue, string sSourceColumn)
		{
			m_sName = sName;
			m_type = type;
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sSourceColumn;
			m_rowversion = DataRowVersion.Current;
			m_bNullable = true;
			m_nPrecision = 0;
			m_nScale = 0;
		}

		public ParamDescriptor( string sName, string sType, ParameterDirection direction, int nSize, object objValue)
		{
			m_sName = sName;
			m_type = (DataType)Enum.Parse(typeof(DataType),sType,true);
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			// Without an explicit source column, the parameter name is used as the column name.
			m_sSourceColumn = sName;
			m_rowversion = DataRowVersion.Current;
			m_bNullable = true;
			m_nPrecision = 0;
			m_nScale = 0;
		}

		public ParamDescriptor( string sName, DataType type, ParameterDirection direction, int nSize, object objValue)
		{
			m_sName = sName;
			m_type = type;
			m_direction = direction;
			m_nSize = nSize;
			m_value = objValue;
			m_sSourceColumn = sName;
			m_rowversion = DataRowVersion.Current;
			m_bNullable = true;
			m_nPrecision = 0;
			m_nScale = 0;
		}

		/// <summary>
		/// The expression is stored as the value and flagged as direct SQL; type and direction keep
		/// the enum default of zero.
		/// </summary>
		public ParamDescriptor( string sName, string sDirectSqlExpression )
		{
			m_sName = sName;
			m_nSize = 0;
			m_value = sDirectSqlExpression;
			m_sSourceColumn = null;
			m_rowversion = DataRowVersion.Current;
			m_bNullable = false;
			m_nPrecision = 0;
			m_nScale = 0;
			m_bDirectSql = true;
		}


		public ParamDescriptor()
		{
			m_sName = null;
			m_nSize = 0;
			m_value = null;
			m_sSourceColumn = null;
			m_rowversion = DataRowVersion.Current;
			m_bNullable = false;
			m_nPrecision = 0;
			m_nScale = 0;
		}
		public ParamDescriptor( XmlElement desc_elem )
		{
			XmlConfig cfg = new XmlConfig(desc_elem);

			// Get Type
			{
				string sType = cfg.GetString("@type");
				// Only the type is required here. An unknown type, or an unknown or missing
				// direction, throws ArgumentException. Nullable, precision, scale and size default
				// to false or 0, and the row version defaults to Current.
				this.DataType = (DataType)Enum.Parse(typeof(DataType),sType,true);
			}

			// Get Name
			this.ParameterName = cfg.GetString("@name");

			// Get Direction
			Direction = MapParDirection( cfg.GetString("@direction") );

			// Get Nullability
			IsNullable = cfg.GetBoolean("@nullable",false);

			// Get Precision
			Precision = (byte) cfg.GetInt("@precision",0);

			// Get Scale
			Scale = (byte) cfg.GetInt("@scale",0);

			// Get Size
			Size = cfg.GetInt("@size",0);

			// Get source column
			SourceColumn = cfg.GetString("@source_column",ParameterName);

			// Get row version
			SourceVersion = MapRowVersion( cfg.GetString("@row_version","Current") );
		}

		protected ParameterDirection MapParDirection(string sDirection)
		{
			return (ParameterDirection)Enum.Parse(typeof(ParameterDirection),sDirection,true);
		}

		protected DataRowVersion MapRowVersion(string sRowVersion)
		{
			return (DataRowVersion)Enum.Parse(typeof(DataRowVersion),sRowVersion,true);
		}

		public ParameterDirection Direction
		{
			get { return m_direction; }
			set { m_direction = value; }
		}

		public DataType DataType
		{
			get { return m_type; }
			set { m_type = value; }
		}

		#region IDataParameter Members

		/// <summary>
		/// Always reports DbType.Object and ignores assignments; the type that matters is the
		/// DataType property.
		/// </summary>
		DbType System.Data.IDataParameter.DbType {get{return DbType.Object;} set{} }

		public object Value
		{
			get { return m_value; }
			set { m_value = value; }
		}

		public bool IsNullable
		{
			get { return m_bNullable; }
			set { m_bNullable = value; }
		}

		public DataRowVersion SourceVersion
		{
			get { return m_rowversion; }
			set { m_rowversion = value; }
		}

		public string ParameterName
		{
			get { return m_sName; }
			set { m_sName = value; }
		}

		public string SourceColumn
		{
			get { return m_sSourceColumn; }
			set { m_sSourceColumn = value; }
		}

		#endregion

		public int Size
		{
			get { return m_nSize; }
			set { m_nSize = value; }
		}

		public byte Precision
		{
			get { return m_nPrecision; }
			set { m_nPrecision = value; }
		}

		public byte Scale
		{
			get { return m_nScale; }
			set { m_nScale = value; }
		}

		public bool IsDirectSqlExpression
		{
			get { return m_bDirectSql; }
			set { m_bDirectSql = value; }
		}

		/// <summary>
		/// Returns the parameter name, so a descriptor prints by its name.
		/// </summary>
		public override string  ToString()
		{
			return m_sName;
		}
	}

}
