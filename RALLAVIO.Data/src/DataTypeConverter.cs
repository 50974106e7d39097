/*
 * Maps each DataType value to the .NET type that holds its values, throwing for any value it has
 * no mapping for.
 */
using System;
using RALLAVIO.Data;

namespace RALLAVIO.Data
{
	public class DataTypeConverter
	{
    /// <summary>
    /// Checks run in order and return at the first match; all six string kinds, fixed-length or
    /// not, ANSI or Unicode, give string, and both char kinds give char.
    /// </summary>
    public static Type ToType(DataType dtype) {
      if(dtype == DataType.DateTime) {
        return typeof(DateTime);
      }
      if(dtype == DataType.Boolean) {
        return typeof(bool);
      }
      if(dtype == DataType.Byte) {
        return typeof(byte);
      }
      if(dtype == DataType.Int) {
        return typeof(int);
      }
      if(dtype == DataType.Long) {
        return typeof(long);
      }
      if(dtype == DataType.Double) {
        return typeof(double);
      }
      if(dtype == DataType.Decimal) {
        return typeof(decimal);
      }
      if(dtype == DataType.Char || dtype == DataType.UnicodeChar) {
        return typeof(char);
      }
      if(dtype == DataType.AnsiString || dtype == DataType.AnsiStringFixedLength || dtype == DataType.Text
        || dtype == DataType.UnicodeString || dtype == DataType.UnicodeStringFixedLength || dtype == DataType.UnicodeText) {
        return typeof(string);
      }
      if(dtype == DataType.Binary) {
        return typeof(byte[]);
      }
      if(dtype == DataType.Recordset) {
        return typeof(System.Data.DataRowCollection);
			}
			if(dtype == DataType.UniqueIdentifier) {
				return typeof(System.Guid);
			}
			// DataType.Xml has no branch, so it ends here, as does any number outside the enum:
			// (DataType)99 throws with "Invalid DataType value: 99".
			throw new ArgumentException("Invalid DataType value: " + dtype);
		}
	}
}
