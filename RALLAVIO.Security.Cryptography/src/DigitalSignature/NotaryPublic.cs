using System;
using System.Text;
using System.Security.Cryptography;

namespace RALLAVIO.Security.Cryptography.DigitalSignature
{
	/// <summary>
	/// Signs and verifies data through an IDigitalSignatureProvider. Every path hashes the bytes
	/// with the provider's GetHash and then signs or verifies only that hash. Signer and verifier
	/// therefore need the same hash and matching keys.
	/// </summary>
	public class NotaryPublic
	{
        protected IDigitalSignatureProvider m_provider;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="provider"></param>
		public NotaryPublic(IDigitalSignatureProvider  provider)
		{
            m_provider = provider;
		}

        /// <summary>
        /// Create a signature for a UTF8 string. It will compute a data hash and generate a
        /// signature given the private key of this NotaryPublic object. Signature is returned
        /// as a binary array.
        /// </summary>
        /// <param name="sUtf8Data"></param>
        /// <returns></returns>
        public byte[]   GetSignature(string  sUtf8Data)
        {
            return GetSignature(Encoding.UTF8.GetBytes(sUtf8Data));
        }

        /// <summary>
        /// Copute and generate signature for a data of a given encoding.
        /// </summary>
        /// <param name="sData"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public byte[]   GetSignature(string    sData,
                                            Encoding encoding)
        {
            return GetSignature(encoding.GetBytes(sData));
        }

        /// <summary>
        /// Compute and generate signature for a binary data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[]   GetSignature(byte[]    data)
        {
            // The order is fixed: hash first, then sign the hash. Sign is given a hash, never the
            // raw data.
            return m_provider.Sign(m_provider.GetHash(data));
        }

        /// <summary>
        /// Generate a signature for a UTF8 string and return it as a base 64 string
        /// </summary>
        /// <param name="sUtf8Data"></param>
        /// <returns></returns>
        public string   GetBase64Signature(string  sUtf8Data)
        {
            return GetBase64Signature(Encoding.UTF8.GetBytes(sUtf8Data));
        }

        /// <summary>
        /// Generate a signature for a data of a given encoding and return it as a base 64 
        /// string
        /// </summary>
        /// <param name="sData"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public string   GetBase64Signature(string    sData,
                                            Encoding encoding)
        {
            return GetBase64Signature(encoding.GetBytes(sData));
        }

        /// <summary>
        /// Generate a signature for a binary data and return it as a base 64 string.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string   GetBase64Signature(byte[]    data)
        {
            byte[] sig = m_provider.Sign(m_provider.GetHash(data));
            return Convert.ToBase64String(sig);
        }

        /// <summary>
        /// Generate a signature for a UTF8 string and return it as a number string 
        /// </summary>
        /// <param name="sUtf8Data"></param>
        /// <returns></returns>
        public string   GetNumberStringSignature(string  sUtf8Data)
        {
            return GetNumberStringSignature(Encoding.UTF8.GetBytes(sUtf8Data));
        }

        /// <summary>
        /// Generate a signature for a data of a given encoding and return it as a number 
        /// string.
        /// </summary>
        /// <param name="sData"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public string   GetNumberStringSignature(string    sData,
                                            Encoding encoding)
        {
            return GetNumberStringSignature(encoding.GetBytes(sData));
        }

        /// <summary>
        /// Generate a signature for a binary data and return it as a number string.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string   GetNumberStringSignature(byte[]    data)
        {
            byte[] sig = m_provider.Sign(m_provider.GetHash(data));
            // The number string is another text form of the same signature bytes.
            // ConvertFromNumberString reverses it.
            return ConvertToNumberString(sig);
        }

        /// <summary>
        /// Convert a binary signature into a number string
        /// </summary>
        /// <param name="signature"></param>
        /// <returns></returns>
        public string   ConvertToNumberString(byte[]    signature)
        {
            // Each byte is written as a decimal from 0 to 255 with no padding. Bytes are separated
            // by commas, with no trailing comma. For example, bytes {3, 200, 0} give "3,200,0". An
            // empty signature gives an empty string.
            StringBuilder   sb  = new StringBuilder();
            for(int i=0; i<signature.Length; ++i)
            {
                if(i==0)
                {
                    sb.Append(signature[i].ToString());
                    continue;
                }

                sb.AppendFormat(",{0}", signature[i].ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Convert number string into a binary signature
        /// </summary>
        /// <param name="sSignature"></param>
        /// <returns></returns>
        public byte[]   ConvertFromNumberString(string    sSignature)
        {
            // Parses comma-separated decimals, so "3,200,0" gives {3, 200, 0}. Convert.ToByte
            // throws OverflowException for items above 255 and throws on non-numeric items. An
            // empty input splits into one empty item, which also throws.
            string[] arr    = sSignature.Split(new Char[] {','});
            byte[] res      = new byte[arr.Length];
            for(int i=0; i<arr.Length; ++i)
                res[i] = Convert.ToByte(arr[i], 10);

            return res;
        }

        /// <summary>
        /// Verify that a given signature matches computer signature from a specified data
        /// </summary>
        /// <param name="data"></param>
        /// <param name="signature"></param>
        /// <returns></returns>
        public bool Verify(byte[] data, byte[] signature)
        {
            // The hash is recomputed from the data, so the data must be the same bytes that were
            // signed. The same text in another encoding gives a different hash and fails
            // verification.
            byte[] hash = m_provider.GetHash(data);
            return m_provider.Verify(hash, signature);
        }

        /// <summary>
        /// Verify that a given signature matches computer signature from a specified data
        /// </summary>
        /// <param name="sUtf8Data">UTF8 data</param>
        /// <param name="signature">Signature data</param>
        /// <returns></returns>
        public bool  Verify(string    sUtf8Data, byte[] signature)
        {
            // UTF-8 matches GetSignature(string) and GetBase64Signature(string), which also sign
            // UTF-8 bytes.
            byte[] data = Encoding.UTF8.GetBytes(sUtf8Data);
            return Verify(data, signature);
        }

        /// <summary>
        /// Verify that a given signature matches computer signature from a specified data
        /// </summary>
        /// <param name="sData">Regular string</param>
        /// <param name="encoding">Encoding</param>
        /// <param name="signature">Signature data</param>
        /// <returns></returns>
        public bool Verify(string    sData, Encoding   encoding, byte[]  signature)
        {
            byte[] data = encoding.GetBytes(sData);
            return Verify(data, signature);
        }

        /// <summary>
        /// Verify that a base 64 string siagnature matches computer signature from a 
        /// specified data.
        /// </summary>
        /// <param name="sUtf8Data"></param>
        /// <param name="sBase64Signature"></param>
        /// <returns></returns>
        public bool VerifyBase64(string sUtf8Data,  string sBase64Signature)
        {
            byte[] data = Encoding.UTF8.GetBytes(sUtf8Data);
            // A malformed base 64 signature throws FormatException here instead of returning
            // false.
            byte[] signature = Convert.FromBase64String(sBase64Signature);
            return Verify(data, signature);
        }

        /// <summary>
        /// Verify that a given base 64 string siagnature matches computer signature from a 
        /// specified data
        /// </summary>
        /// <param name="sData">Regular string</param>
        /// <param name="encoding">Encoding</param>
        /// <param name="sBase64Signature">Base 64 signature</param>
        /// <returns></returns>
        public bool VerifyBase64(string sData, Encoding   encoding,
                                                string sBase64Signature)
        {
            byte[] data = encoding.GetBytes(sData);
            byte[] signature = Convert.FromBase64String(sBase64Signature);
            return Verify(data, signature);
        }

        /// <summary>
        /// Verify that a given number string siagnature matches computer signature from a 
        /// specified data.
        /// </summary>
        /// <param name="sUtf8Data"></param>
        /// <param name="sNumberStringSignature"></param>
        /// <returns></returns>
        public bool VerifyNumberString(string sUtf8Data,  string sNumberStringSignature)
        {
            byte[] data = Encoding.UTF8.GetBytes(sUtf8Data);
            // A malformed number string throws from ConvertFromNumberString instead of returning
            // false.
            byte[] signature = ConvertFromNumberString(sNumberStringSignature);
            return Verify(data, signature);
        }

        /// <summary>
        /// Verify that a given number string siagnature matches computer signature from a 
        /// specified data.
        /// </summary>
        /// <param name="sData">Regular string</param>
        /// <param name="encoding">Encoding</param>
        /// <param name="sNumberStringSignature">Number string signature</param>
        /// <returns></returns>
        public bool VerifyNumberString(string sData, Encoding   encoding,
                                                string sNumberStringSignature)
        {
            byte[] data = encoding.GetBytes(sData);
            byte[] signature = ConvertFromNumberString(sNumberStringSignature);
            return Verify(data, signature);
        }
    }
}
