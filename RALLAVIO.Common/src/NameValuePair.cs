/*
 * Mutable name and value string holder that compares and hashes by content, so two pairs with
 * equal name and value match in Equals and in hashed collections.
 */
namespace RALLAVIO.Common
{
	public class NameValuePair
	{
		protected string m_sName;
		protected string m_sValue;
		public NameValuePair()
		{
			m_sName = null;
			m_sValue = null;
		}
		public NameValuePair(string sName,string sValue)
		{
			m_sName = sName;
			m_sValue = sValue;
		}
		
		public string Name
		{
			get{return m_sName;}
			set{m_sName = value;}
		}
		public string Value
		{
			get{return m_sValue;}
			set{m_sValue = value;}
		}
		public override bool Equals(object obj)
		{
			NameValuePair pair = obj as NameValuePair;
			if(pair == null)
				return false;
			return pair.Name == this.Name && pair.Value == this.Value;
		}
		public override int GetHashCode()
		{
			// Null fields concatenate as empty text, so hashing never fails on a pair with a
			// missing name or value.
			return (m_sName + m_sValue).GetHashCode();
		}
		public override string ToString()
		{
			return string.Format("Name: {0}, Value: {1}",m_sName,m_sValue);
		}
	}
}
