using System;
using System.Data;

namespace RALLAVIO.Data {
	/// <summary>
  /// Defines the interface that IDataParameter implementations must implement in order to be used to set database command parameters with the extended RALLAVIO.Data functionality.
	/// </summary>
  public interface IDbParameter : IDataParameter {
    /// <summary>
    /// Type of the parameter.
    /// </summary>
    DataType DataType { get; set; }
    /// <summary>
    /// Size of the parameter.
    /// </summary>
    int Size { get; set; } 
    /// <summary>
    /// Precision of the parameter.
    /// </summary>
    byte Precision { get; set; }
    /// <summary>
    /// Precision of the scale of the parameter.
    /// </summary>
    byte Scale { get; set; }
    /// <summary>
    /// SQL Statements set by higher levels may bypass the typical processing for integer/float/datetime-based parameters.
    /// <remarks> Must be processed by the RALLAVIO.Data implementation classes.</remarks>
    /// </summary>
    bool IsDirectSqlExpression { get; set; }
  }
}
