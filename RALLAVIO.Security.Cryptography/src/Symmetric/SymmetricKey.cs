using System;
using System.Runtime.Serialization;

namespace RALLAVIO.Security.Cryptography.Symmetric
{
	/// <summary>
	/// Serialized through GetObjectData under the entry names "m_key" and "m_ivector". Renaming
	/// them stops previously stored keys from loading.
	/// </summary>
	[Serializable]
	public class SymmetricKey: ICryptoKey, ISerializable, ISymmetricKey
	{
		protected byte[]	m_key;
		protected byte[]	m_ivector;

		/// <summary>
		/// Constructor
		/// </summary>
		public SymmetricKey()
		{
			m_key		= null;
			m_ivector	= null;
		}

		//
		// Serialization
		//
		/// <summary>
		/// Constructor implementing ISerializable intefrace
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public SymmetricKey(SerializationInfo info, StreamingContext context)
		{
			// These entry names must match the ones written in GetObjectData. Either value may be
			// null, as the default constructor leaves them.
			m_key			= (byte[])info.GetValue("m_key", typeof(byte[]));
			m_ivector		= (byte[])info.GetValue("m_ivector", typeof(byte[]));
		}

		/// <summary>
		/// ISerializable interface implementation
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("m_key", m_key);
			info.AddValue("m_ivector", m_ivector);
		}

		/// <summary>
		/// ISymmetricKey Key property.
		/// </summary>
		public byte[] Key
		{
			get { return m_key; }
			// Keeps the caller's array reference, so later changes to that array change this key.
			set{ m_key = value;}
		}

		/// <summary>
		/// IVector property
		/// </summary>
		public byte[] IVector
		{
			get { return m_ivector; }
			set{m_ivector = value;}
		}
	}
}
