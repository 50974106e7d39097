using System.Text;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Name manages '.' delimited names built from name parts.
	/// </summary>
	public class Name
	{
		protected const string delimiter = ".";
		protected string m_sName;

		/// <summary>
		/// Construct Name passing Name parts and joining each name part with "."
		/// </summary>
		/// <param name="name_parts">Name parts to be joined together as a Name
		/// </param>
		public Name(params string[] name_parts)
		{
			// Example: new Name("a", "b", "c") gives "a.b.c".
			m_sName = Compose(name_parts);
		}

		/// <summary>
		/// Constructs a new name based on specified name prefix, e.g. 
		/// new_name = name_prefix + name_parts[0] + name_parts[1] + ...
		/// </summary>
		/// <param name="name">Leading portion of name</param>
		/// <param name="name_parts">name parts to append to the name</param>
		public Name(Name name,params string[] name_parts)
		{
			m_sName = Compose(name,name_parts);
		}

		/// <summary>
		/// Composes a new name based on the existing name appendded with the
		/// specified name.
		/// </summary>
		/// <param name="sName">Portion of name to append to the existing name</param>
		/// <returns>Newly created name composed as base name + '.' + sName</returns>
		public string Compose(string sName)
		{
			// Returns a new string and leaves this Name unchanged, e.g. "a.b" with "c" gives
			// "a.b.c".
			StringBuilder sb = new StringBuilder(m_sName);
			sb.Append(delimiter);
			sb.Append(sName);
			return sb.ToString();
		}

		/// <summary>
		/// Composes a new name string on the specified name parts
		/// </summary>
		/// <param name="name_parts">Name parts to create the new name from</param>
		/// <returns>Newly created name composed as name_part[0] + . + name_part[1]
		/// + ... + name_part[n]</returns>
		public static string Compose(params string[] name_parts)
		{
			StringBuilder sb = new StringBuilder();
			foreach(string name in name_parts)
			{
				// No delimiter is added while the builder is empty. Leading empty parts therefore
				// vanish: ("", "b") gives "b", but ("a", "", "c") gives "a..c".
				if(sb.Length == 0)
					sb.Append(name);
				else
				{
					sb.Append(delimiter);
					sb.Append(name);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Composes a new name based on the specified name appended with the
		/// specified name parts
		/// </summary>
		/// <param name="name">Existing name to which name parts are appended</param>
		/// <param name="name_parts">Name parts to create the new name from</param>
		/// <returns>Newly created name composed as name + "." + name_part[0] + "."
		/// + name_part[1] + "." + ... + name_part[n]</returns>
		public static string Compose(Name name, params string[] name_parts)
		{
			// An empty base name behaves like the parts-only overload, e.g. an empty Name with
			// ("x", "y") gives "x.y".
			StringBuilder sb = new StringBuilder(name.ToString());
			foreach(string name_part in name_parts)
			{
				if(sb.Length == 0)
					sb.Append(name_part);
				else
				{
					sb.Append(delimiter);
					sb.Append(name_part);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// string override - cast Name to string
		/// </summary>
		/// <returns>Name composed as a string</returns>
		public override string ToString()
		{
			return m_sName;
		}

		/// <summary>
		/// implicit operator string - cast Name to string
		/// </summary>
		/// <param name="name">Name to be cast to string</param>
		public static implicit operator string(Name name)
		{
			// Casting a null Name throws, because ToString is called on it.
			return name.ToString();
		}
	}
}
