/*
 * Converts an object to bool, DateTime, int, long, double, decimal or string, accepting more input
 * shapes than a cast; the instance methods apply the static Get methods to the object given at
 * construction. Versions without a default throw NullReferenceException on null, except
 * GetBoolean, which returns false; versions with a default return it for null. GetBoolean and the
 * defaulted GetDateTime also return the default when conversion fails, while the others let
 * Convert's FormatException or OverflowException through.
 */
using System;

namespace RALLAVIO.Common
{
	/// <summary>
	///  Get a type from an object, accomidates more data type conversions that the standard system casts
	/// </summary>
	public class TypedAccessor
	{
        protected object m_obj;

		public TypedAccessor(object obj)
		{
			m_obj = obj;
		}

        public object GetObject
        {
            get { return m_obj; }
        }


        public bool Boolean()
        {
            return GetBoolean(m_obj);
        }

        public bool Boolean(bool DefaultValue)
        {
            return GetBoolean(m_obj, DefaultValue);
        }

        public DateTime DateTime()
        {
            return GetDateTime(m_obj);
        }

        public DateTime DateTime(DateTime DefaultValue)
        {
            return GetDateTime(m_obj, DefaultValue);
        }

        public int Integer()
        {
            return GetInteger(m_obj);
        }

        public int Integer(int DefaultValue)
        {
            return GetInteger(m_obj, DefaultValue);
        }

        public long Long()
        {
            return GetLong(m_obj);
        }

        public long Long(long DefaultValue)
        {
            return GetLong(m_obj, DefaultValue);
        }

        public double Double()
        {
            return GetDouble(m_obj);
        }

        public double Double(double DefaultValue)
        {
            return GetDouble(m_obj, DefaultValue);
        }

        public decimal Decimal()
        {
            return GetDecimal(m_obj);
        }

        public decimal Decimal(decimal DefaultValue)
        {
            return GetDecimal(m_obj, DefaultValue);
        }

        public string String()
        {
            return GetString(m_obj);
        }

        public string String(string DefaultValue)
        {
            return GetString(m_obj, DefaultValue);
        }

        public static bool GetBoolean(object obj)
		{
			return GetBoolean(obj, false);
		}

		public static bool GetBoolean(object obj, bool DefaultValue)
		{
			try
			{
				if (obj == null)
				{
					return DefaultValue;
				}

				if (obj is bool)
				{
					return (bool)obj;
				}

				// Whole numbers and doubles are compared with zero, so 0 is false and 0.5 or -3 is
				// true; float, decimal and unsigned values fall through to Convert.ToBoolean.
				if (obj is byte || obj is short || obj is int || obj is long || obj is double)
				{
					double dValue = System.Convert.ToDouble(obj);

					if (dValue == 0)
					{
						return false;
					}
					else
					{
						return true;
					}
				}


				// Text is trimmed and matched case-insensitively: " yes " gives true and 'n' gives
				// false; anything else goes to Convert.ToBoolean, whose failure the catch turns
				// into the default.
				if (obj is String || obj is char)
				{
					string s;

					if (obj is String)
					{
						s = obj.ToString().Trim();
					}
					else
						s = new string((char)obj, 1);

					if (s == "0")
						return false;
					else if (s == "1")
						return true;
					else if (s.ToUpper() == "Y" || s.ToUpper() == "YES")
						return true;
					else if (s.ToUpper() == "N" || s.ToUpper() == "NO")
						return false;
					else if (s.ToUpper() == "T" || s.ToUpper() == "TRUE")
						return true;
					else if (s.ToUpper() == "F" || s.ToUpper() == "FALSE")
						return false;
					else
						return System.Convert.ToBoolean(s);

				}

				return System.Convert.ToBoolean(obj);
			}
			catch
			{
				return DefaultValue;
			}

		}

		public static DateTime GetDateTime(object obj)
		{

			if (obj == null)
			{
				throw new System.NullReferenceException("Object being converted to DateTime is null");
			}

			// Convert.ToDateTime parses strings with the current culture, so the same text can
			// read differently on machines with other settings.
			return System.Convert.ToDateTime(obj);
		}

		public static DateTime GetDateTime(object obj, DateTime DefaultValue)
		{
			if (obj == null)
			{
				return (DefaultValue);
			}

			try
			{
				return System.Convert.ToDateTime(obj);
			}
			catch
			{
				return (DefaultValue);
			}
		}

		public static double GetDouble(object obj)
		{


			if (obj == null)
			{
				throw new System.NullReferenceException("Object being converted to Double is null");
			}

			if (obj is double)
			{
				return (double)obj;
			}
			else
			{
				// Any non-double, an int or a string alike, is turned into text and parsed with
				// the current culture, so 5 becomes 5.0 and "abc" throws FormatException.
				string s = obj.ToString().Trim();
				return System.Convert.ToDouble(s);
			}
		}

		public static double GetDouble(object obj, double DefaultValue)
		{
			if (obj == null)
			{
				return DefaultValue;
			}
			else
			{
				// The default covers only null: a non-numeric string still throws.
				return GetDouble(obj);
			}
		}

		public static decimal GetDecimal(object obj)
		{

			if (obj == null)
			{
				throw new System.NullReferenceException("Object being converted to Decimal is null");
			}

			if (obj is decimal)
			{
				return (decimal)obj;
			}
			else if (obj is double || obj is float)
			{
				return System.Convert.ToDecimal(obj);
			}
			else
			{
				// Other values, ints included, are parsed from their trimmed text, so 7 gives 7m
				// and "1e3" throws FormatException.
				string s = obj.ToString().Trim();
				return System.Convert.ToDecimal(s);
			}
		}

		public static decimal GetDecimal(object obj, decimal DefaultValue)
		{
			if (obj == null)
			{
				return DefaultValue;
			}
			else
			{
				return GetDecimal(obj);
			}
		}

		public static int GetInteger(object obj)
		{
			if (obj == null)
			{
				throw new System.NullReferenceException("Object being converted to Int32 is null");
			}

			if (obj is int)
				return (int)obj;
			if (obj is byte)
				return (byte)obj;
			if (obj is short)
				return (short)obj;

			// Convert.ToInt32 rounds decimal, double and float to the nearest integer, ties to
			// even: 2.5 gives 2 and 3.5 gives 4; values outside the int range throw
			// OverflowException.
			if (obj is decimal)
			{
				return System.Convert.ToInt32((decimal)obj);
			}

			if (obj is double)
			{
				return System.Convert.ToInt32((double)obj);
			}
			if (obj is float)
			{
				return System.Convert.ToInt32((float)obj);
			}

			// Anything else, a long included, is parsed from text: 5L gives 5, "3.0" throws
			// FormatException, and a long above the int range throws OverflowException.
			string s = obj.ToString().Trim();
			return System.Convert.ToInt32(s);
		}

		/// <summary>
		/// Again the default covers only null; unparsable text still throws.
		/// </summary>
		public static int GetInteger(object obj, int DefaultValue)
		{
			if (obj == null)
			{
				return DefaultValue;
			}
			else
			{
				return GetInteger(obj);
			}
		}

		/// <summary>
		/// Same steps as GetInteger, with long also returned directly and the wider Int64 range.
		/// </summary>
		public static long GetLong(object obj)
		{
			if (obj == null)
			{
				throw new System.NullReferenceException("Object being converted to Long is null");
			}

			if (obj is int)
				return (int)obj;
			if (obj is byte)
				return (byte)obj;
			if (obj is short)
				return (short)obj;
			if (obj is long)
				return (long)obj;
			if (obj is decimal)
			{
				return System.Convert.ToInt64((decimal)obj);
			}

			if (obj is double)
			{
				return System.Convert.ToInt64((double)obj);
			}
			if (obj is float)
			{
				return System.Convert.ToInt64((float)obj);
			}

			string s = obj.ToString().Trim();
			return System.Convert.ToInt64(s);
		}

		public static long GetLong(object obj, long DefaultValue)
		{
			if (obj == null)
			{
				return DefaultValue;
			}
			else
			{
				return GetLong(obj);
			}
		}

		public static string GetString(object obj)
		{
			if (obj == null)
			{
				throw new System.NullReferenceException("Object being converted to String is null");
			}

			// Returns whatever ToString gives, with no trimming or formatting.
			return obj.ToString();
		}

		public static string GetString(object obj, string DefaultValue)
		{
			if (obj == null)
			{
				return DefaultValue;
			}
			else
			{
				return GetString(obj);
			}
		}


	}
}
