/*
 * Turns a delimited string of name/value pairs, "a=1;b=2" by default, into the ordered Params
 * dictionary when constructed; a null string throws from Split.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Hashtable of wide-character single-value name=value semi-colon separated string 
	/// encoder decoder
	/// </summary>
	public class DelimitedParamString
	{
		public char PairDelimiter = ';';
		public char ValueDelimiter = '=';
		public OrderedDictionary Params = new OrderedDictionary();

		public DelimitedParamString(string sParamString)
		{
			Parse(sParamString, PairDelimiter, ValueDelimiter);
		}

		public DelimitedParamString(string sParamString, char chPairDelimiter, char chValueDelimiter)
		{
			PairDelimiter = chPairDelimiter;
			ValueDelimiter = chValueDelimiter;
			Parse(sParamString, PairDelimiter, ValueDelimiter);
		}

		protected void Parse(string sParamString, char chPairDelimiter, char chValueDelimiter)
		{
			string[] pairs = sParamString.Split(PairDelimiter);
			char[] delim = new char[1]{ValueDelimiter};

			foreach (string pair in pairs)
			{
				// Only the first value delimiter splits, so " b = x=y " yields key "b" and value
				// "x=y"; pieces with no value delimiter are skipped.
				string[] parts = pair.Trim().Split(delim, 2);

				if (parts.Length == 2)
				{
					// A repeated key overwrites the earlier value.
					Params[parts[0].Trim()] = parts[1].Trim();
				}
			}
		}
	}
}
