/*
 * Reads a command's parameter values back as typed values. Each getter finds its parameter through
 * GetParam, which adds the database's parameter prefix when needed. A null or DBNull value becomes
 * null, or the caller's default in the two-argument overloads. Any other value goes through
 * Convert, or ToString for strings.
 */
using System;
using System.Data;

namespace RALLAVIO.Data
{
  public class DbCommandParamWrapper
  {
    /// <summary>
    /// The IDb is kept only for its ParameterPrefix, which GetParam reads on each lookup.
    /// </summary>
    public DbCommandParamWrapper(IDb db, IDataParameterCollection parameters) {
      m_db = db;
      m_params = parameters;
    }

    #region Properties
    public IDataParameterCollection Parameters {
      get { return m_params; }
    }
    #endregion

    #region Methods
    /// <summary>
    /// Convert.ToBoolean accepts numbers and strings, so 0 gives false, 1 gives true and "True"
    /// gives true.
    /// </summary>
    public bool? GetBoolean(string sParamName) {
      IDataParameter param = GetParam(sParamName);
      if(param.Value == null || param.Value == System.DBNull.Value) {
        return null;
      }
      return Convert.ToBoolean(param.Value);
    }

    /// <summary>
    /// Null and DBNull both give DefaultValue, so a parameter with no value and one holding SQL
    /// NULL cannot be told apart here.
    /// </summary>
    public bool GetBoolean(string sParamName, bool DefaultValue) {
      IDataParameter param = GetParam(sParamName);
      if(param.Value == null || param.Value == System.DBNull.Value) {
        return DefaultValue;
      }
      return Convert.ToBoolean(param.Value);
    }

    public DateTime? GetDateTime(string sParamName) {
      IDataParameter param = GetParam(sParamName);
      if(param.Value == null || param.Value == System.DBNull.Value) {
        return null;
      }
      return Convert.ToDateTime(param.Value);
    }

    public DateTime GetDateTime(string sParamName, DateTime DefaultValue) {
      IDataParameter param = GetParam(sParamName);
      if(param.Value == null || param.Value == System.DBNull.Value) {
        return DefaultValue;
      }
      return Convert.ToDateTime(param.Value);
    }

    public double? GetDouble(string sParamName) {
      IDataParameter param = GetParam(sParamName);
      if(param.Value == null || param.Value == System.DBNull.Value) {
        return null;
      }
      return Convert.ToDouble(param.Value);
    }

    public double GetDouble(string sParamName, double DefaultValue) {
      IDataParameter param = GetParam(sParamName);
      if(param.Value == null || param.Value == System.DBNull.Value) {
        return DefaultValue;
      }
      return Convert.ToDouble(param.Value);
    }

    /// <summary>
    /// Convert.ToInt32 rounds a fractional value to the nearest even integer (2.5 gives 2, 3.5
    /// gives 4) and throws OverflowException outside the int range.
    /// </summary>
    public int? GetInteger(string sParamName) {
      IDataParameter param = GetParam(sParamName);
      if(param.Value == null || param.Value == System.DBNull.Value) {
        return null;
      }
      return Convert.ToInt32(param.Value);
    }

    public int GetInteger(string sParamName, int DefaultValue) {
      IDataParameter param = GetParam(sParamName);
      if(param.Value == null || param.Value == System.DBNull.Value) {
        return DefaultValue;
      }
      return Convert.ToInt32(param.Value);
    }

    /// <summary>
    /// Any non-null value gives its ToString text, so a number or date becomes its string form.
    /// </summary>
    public string GetString(string sParamName) {
      IDataParameter param = GetParam(sParamName);
      if(param.Value == null || param.Value == System.DBNull.Value) {
        return null;
      }
      return param.Value.ToString();
    }

    public string GetString(string sParamName, string DefaultValue) {
      IDataParameter param = GetParam(sParamName);
      if(param.Value == null || param.Value == System.DBNull.Value) {
        return DefaultValue;
      }
      return param.Value.ToString();
    }
    #endregion

    #region Utility Methods
    protected IDataParameter GetParam(string sParamName) {
      // A name that the command holds as given (Oracle procedure parameters) is used bare.
      if(! sParamName.StartsWith(m_db.ParameterPrefix) && ! m_params.Contains(sParamName)) {
        sParamName = m_db.ParameterPrefix + sParamName;
      }
      return m_params[sParamName] as IDataParameter;
    }
    #endregion

    #region Private Members
    protected IDb m_db;
    protected IDataParameterCollection m_params;
    #endregion
  }
}
