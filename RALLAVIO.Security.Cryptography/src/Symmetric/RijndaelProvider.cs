/*
 * Runs Rijndael in CBC mode over whole byte arrays. The constructors take the IV and key as bytes
 * or as strings encoded with UTF-8 or a given encoding. Encrypt and Decrypt each build a fresh
 * transform from the current key and IV, so a key set through CryptoKey affects later calls, and
 * every call starts its chain from the same IV.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace RALLAVIO.Security.Cryptography.Symmetric
{
	public class RijndaelProvider: ISymmetricCryptoProvider, ICryptoProvider
	{
		protected Rijndael m_rij;

        /// <summary>
        /// Default constructor
        /// </summary>
		public RijndaelProvider()
		{
            // With no key or IV given, the managed class supplies its own.
            m_rij = new RijndaelManaged();
            m_rij.Mode = CipherMode.CBC;
		}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="InitVector">Initialization vector</param>
        /// <param name="key">Ecryption key</param>
		public RijndaelProvider(byte[] InitVector, byte[] key)
		{
            m_rij = new RijndaelManaged();
            m_rij.Mode = CipherMode.CBC;
			m_rij.IV = InitVector;
			m_rij.Key = key;
		}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sUtf8InitVector">Initialization vector</param>
        /// <param name="sUtf8Key">Ecryption key</param>
		public RijndaelProvider(string sUtf8InitVector, string sUtf8Key)
		{
            m_rij = new RijndaelManaged();
            m_rij.Mode = CipherMode.CBC;
			// The encoded bytes must be valid sizes; "abcdefghijklmnop" gives 16 bytes, but each
			// non-ASCII character adds extra bytes.
			m_rij.IV = Encoding.UTF8.GetBytes(sUtf8InitVector);
			m_rij.Key = Encoding.UTF8.GetBytes(sUtf8Key);
		}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sInitVector">Initialization vector</param>
        /// <param name="sKey">Ecryption key</param>
        /// <param name="encoding">Encoding</param>
		public RijndaelProvider(string   sInitVector,
								string   sKey, 
								Encoding encoding)
		{
            m_rij = new RijndaelManaged();
            m_rij.Mode = CipherMode.CBC;
			m_rij.IV = encoding.GetBytes(sInitVector);
			m_rij.Key = encoding.GetBytes(sKey);
		}

        /// <summary>
        /// Encrypt a binary data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
		public byte[] Encrypt(byte[] data)
		{
			MemoryStream ms = new MemoryStream();

			// A new encryptor on every call keeps calls independent of each other.
			ICryptoTransform encryptor = m_rij.CreateEncryptor();
			
			using(CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
			{
				cs.Write(data, 0, data.Length);
				// This writes the padded last block; with the default 16-byte block and PKCS7
				// padding, 20 bytes become 32 and 16 become 32.
				cs.FlushFinalBlock();
				cs.Close();
			}
		    // ToArray still works after the CryptoStream has closed the memory stream.
		    return ms.ToArray();
		}

        /// <summary>
        /// Decrypt a binary data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] Decrypt(byte[] data)
		{
			MemoryStream ms = new MemoryStream();

			ICryptoTransform decryptor = m_rij.CreateDecryptor();
			
			using(CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
			{
				cs.Write(data, 0, data.Length);
				// A wrong key or damaged ciphertext typically fails the padding check here with a
				// CryptographicException.
				cs.FlushFinalBlock();
				cs.Close();
			}
			return ms.ToArray();
		}

        /// <summary>
        /// Cryptographic key
        /// </summary>
		public ICryptoKey CryptoKey
		{
			get
			{
				// SymmetricKey implements ICryptoKey, so the cast below succeeds.
				ISymmetricKey key	= new SymmetricKey();
				key.Key				= m_rij.Key;
				key.IVector			= m_rij.IV;
				return (ICryptoKey)key;
			}

			set
			{
				// A value that is not an ISymmetricKey throws InvalidCastException; the key is set
				// before the IV.
				ISymmetricKey key	= (ISymmetricKey)value;
				m_rij.Key			= key.Key;
				m_rij.IV			= key.IVector;
			}
		}

    }
}
