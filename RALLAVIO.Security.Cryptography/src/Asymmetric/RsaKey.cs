/*
 * Wraps a set of RSA parameters as a key object that can be serialized field by field, compared by
 * value and converted back to RSAParameters. The serialization constructor and GetObjectData read
 * and write the same eight named byte arrays, so the names in both must match. Equals compares all
 * eight arrays through AreEqual, while the hash uses the modulus alone.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.Serialization;

namespace RALLAVIO.Security.Cryptography.Asymmetric
{
    [Serializable]
    public class RsaKey : ICryptoKey, ISerializable
    {
        /// <summary>
        /// RSAParameters is a struct, so the default constructor leaves every array null, and a
        /// public-only export fills just Modulus and Exponent.
        /// </summary>
        protected RSAParameters m_params;

        /// <summary>
        /// Default constructor
        /// </summary>
        public RsaKey()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parameters"></param>
        public RsaKey(RSAParameters parameters)
        {
            m_params = parameters;
        }

		/// <summary>
		/// Return rsa parameters
		/// </summary>
		/// <returns></returns>
		public RSAParameters GetParameters(){ return m_params;}

		/// <summary>
		/// Cast operator
		/// </summary>
		/// <param key="key"></param>
		public static implicit operator RSAParameters(RsaKey key)
		{
			// A null key throws here; RsaProvider's CryptoKey setter relies on this conversion to
			// pass the key to ImportParameters.
			return key.GetParameters();
		}


		/// <summary>
		/// Constructor implementing serialization
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public RsaKey(SerializationInfo info, StreamingContext context)
		{
			// Private fields that were null when written, as in a public-only key, come back as
			// null.
			m_params.D			= (byte[])info.GetValue("m_params.D", typeof(byte[]));
			m_params.DP			= (byte[])info.GetValue("m_params.DP", typeof(byte[]));
			m_params.DQ			= (byte[])info.GetValue("m_params.DQ", typeof(byte[]));
			m_params.Exponent	= (byte[])info.GetValue("m_params.Exponent", typeof(byte[]));
			m_params.InverseQ	= (byte[])info.GetValue("m_params.InverseQ", typeof(byte[]));
			m_params.Modulus	= (byte[])info.GetValue("m_params.Modulus", typeof(byte[]));
			m_params.P			= (byte[])info.GetValue("m_params.P", typeof(byte[]));
			m_params.Q			= (byte[])info.GetValue("m_params.Q", typeof(byte[]));
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("m_params.D", m_params.D);
			info.AddValue("m_params.DP", m_params.DP);
			info.AddValue("m_params.DQ", m_params.DQ);
			info.AddValue("m_params.Exponent", m_params.Exponent);
			info.AddValue("m_params.InverseQ", m_params.InverseQ);
			info.AddValue("m_params.Modulus", m_params.Modulus);
			info.AddValue("m_params.P", m_params.P);
			info.AddValue("m_params.Q", m_params.Q);
		}

		//
		// Overide operators for comparison 
		//
		public override bool Equals(object obj)
		{
			RsaKey key = obj as RsaKey;
			// Casting to object makes this a plain reference check, which also catches an obj that
			// is not an RsaKey.
			if((object)key == null)
				return false;
			
			if(!AreEqual(key.GetParameters().D, m_params.D))
				return false;
			if(!AreEqual(key.GetParameters().DP, m_params.DP))
				return false;
			if(!AreEqual(key.GetParameters().DQ, m_params.DQ))
				return false;
			if(!AreEqual(key.GetParameters().Exponent, m_params.Exponent))
				return false;
			if(!AreEqual(key.GetParameters().InverseQ, m_params.InverseQ))
				return false;
			if(!AreEqual(key.GetParameters().Modulus, m_params.Modulus))
				return false;
			if(!AreEqual(key.GetParameters().P, m_params.P))
				return false;
			if(!AreEqual(key.GetParameters().Q, m_params.Q))
				return false;
			
			return true;
		}

		protected bool AreEqual(byte[] arr1, byte[] arr2)
		{
			// Two null arrays count as equal and one null against a non-null as unequal, so a
			// public-only key never equals its full private counterpart.
			if(arr1 == null && arr2 == null)
				return true;
			
			if ((arr1 == null && arr2 != null) || (arr1 != null && arr2 == null))
				return false;

			if(arr1.Length != arr2.Length) 
				return false;
		
			for(int i=0; i < arr1.Length; ++i)
				if(arr1[i] != arr2[i])
					return false;
			
			return true;
		}

		public static bool operator == (RsaKey key1, RsaKey key2)
		{
			// object.Equals treats two nulls as equal and one null as unequal before it calls the
			// Equals override.
			return object.Equals(key1, key2);
		}

		public static bool operator != (RsaKey key1, RsaKey key2)
		{
			return !object.Equals(key1, key2);
		}

		public override int GetHashCode()
		{
			// Equal keys have the same Modulus, so they hash alike
			int hash = 0;
			// The arithmetic wraps on overflow; a modulus of {1, 2} gives (0*31+1)*31+2 = 33.
			if(m_params.Modulus != null)
				foreach(byte b in m_params.Modulus)
					hash = hash * 31 + b;
			return hash;
		}
	}
}
