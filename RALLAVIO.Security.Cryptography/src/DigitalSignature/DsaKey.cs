/*
 * Wraps a set of DSA parameters as a key object that can be serialized field by field, compared by
 * value and converted back to DSAParameters. The serialization constructor and GetObjectData use
 * the same eight names, the int Counter plus seven byte arrays, so both lists must match. Equals
 * checks every field, while the hash uses Y alone.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.Serialization;

namespace RALLAVIO.Security.Cryptography.DigitalSignature
{
	[Serializable]
	public class DsaKey: ICryptoKey, ISerializable
	{
		/// <summary>
		/// Being a struct, this starts with Counter zero and all arrays null until a constructor
		/// fills it.
		/// </summary>
		protected DSAParameters		m_params;

		/// <summary>
		/// Default constructor
		/// </summary>
		public DsaKey()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param key="parameters"></param>
		public DsaKey(DSAParameters parameters)
		{
			m_params = parameters;
		}

		/// <summary>
		/// Return dsa parameters
		/// </summary>
		/// <returns></returns>
		public DSAParameters GetParameters(){ return m_params;}

		/// <summary>
		/// Cast operator
		/// </summary>
		/// <param key="key"></param>
		public static implicit operator DSAParameters(DsaKey key)
		{
			// A null key throws here; DsaProvider's CryptoKey setter uses this conversion when
			// importing the key.
			return key.GetParameters();
		}


		/// <summary>
		/// Constructor implementing serialization
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public DsaKey(SerializationInfo info, StreamingContext context)
		{
			// Counter is stored as an int, so it is read back with an int cast instead of as a
			// byte array.
			m_params.Counter	=(int)info.GetValue("m_params.Counter", typeof(int));
			m_params.G			= (byte[])info.GetValue("m_params.G", typeof(byte[]));
			m_params.J			= (byte[])info.GetValue("m_params.J", typeof(byte[]));
			m_params.P			= (byte[])info.GetValue("m_params.P", typeof(byte[]));
			m_params.Q			= (byte[])info.GetValue("m_params.Q", typeof(byte[]));
			m_params.Seed		= (byte[])info.GetValue("m_params.Seed", typeof(byte[]));
			m_params.X			= (byte[])info.GetValue("m_params.X", typeof(byte[]));
			m_params.Y			= (byte[])info.GetValue("m_params.Y", typeof(byte[]));
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("m_params.Counter", m_params.Counter);
			info.AddValue("m_params.G", m_params.G);
			info.AddValue("m_params.J", m_params.J);
			info.AddValue("m_params.P", m_params.P);
			info.AddValue("m_params.Q", m_params.Q);
			info.AddValue("m_params.Seed", m_params.Seed);
			info.AddValue("m_params.X", m_params.X);
			info.AddValue("m_params.Y", m_params.Y);
		}

		//
		// Overide operators for comparison 
		//
		public override bool Equals(object obj)
		{
			DsaKey key = obj as DsaKey;
			// Casting to object gives a reference null check, also reached when obj is not a
			// DsaKey.
			if((object)key == null)
				return false;

			// Counter is compared directly; the arrays follow in a different order than in
			// serialization, which does not change the result.
			if(key.GetParameters().Counter != m_params.Counter)
				return false;
			if(!AreEqual(key.GetParameters().G, m_params.G))
				return false;
			if(!AreEqual(key.GetParameters().J, m_params.J))
				return false;
			if(!AreEqual(key.GetParameters().Seed, m_params.Seed))
				return false;
			if(!AreEqual(key.GetParameters().X, m_params.X))
				return false;
			if(!AreEqual(key.GetParameters().Y, m_params.Y))
				return false;
			if(!AreEqual(key.GetParameters().P, m_params.P))
				return false;
			if(!AreEqual(key.GetParameters().Q, m_params.Q))
				return false;
			
			return true;
		}
		
		protected bool AreEqual(byte[] arr1, byte[] arr2)
		{
			// Both null counts as equal and one null as unequal, so a key without X never equals
			// the same key with X.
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

		public static bool operator == (DsaKey key1, DsaKey key2)
		{
			// object.Equals handles null operands before it calls the Equals override.
			return object.Equals(key1, key2);
		}

		public static bool operator != (DsaKey key1, DsaKey key2)
		{
			return !object.Equals(key1, key2);
		}

		public override int GetHashCode()
		{
			// Equal keys have the same Y, so they hash alike
			int hash = 0;
			// The arithmetic wraps on overflow; Y = {1, 2} gives (0*31+1)*31+2 = 33.
			if(m_params.Y != null)
				foreach(byte b in m_params.Y)
					hash = hash * 31 + b;
			return hash;
		}
	}
}
