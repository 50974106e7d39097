using System;
using System.Text;

namespace RALLAVIO.Security.Cryptography
{
	/// <summary>
	/// Cryptographer class ecapsulates operations with a cryptographic provider and 
    /// provides high(er)-level encrypt and decrypt functions.
	/// </summary>
	public class Cryptographer
	{
        protected ICryptoProvider m_provider;

        /// <summary>
        /// Construcotor
        /// </summary>
        /// <param name="provider"></param>
		public Cryptographer(ICryptoProvider provider)
		{
            m_provider = provider;
		}

        /// <summary>
        /// Encrypt a UTF8 string
        /// </summary>
        /// <param name="sUtf8Text">UTF8 string to be encrypted</param>
        /// <returns></returns>
        public byte[]   Encrypt(string  sUtf8Text)
        {
            // String overloads turn text into bytes before encrypting, so decryption must use the
            // same encoding to get the text back.
            return m_provider.Encrypt(Encoding.UTF8.GetBytes(sUtf8Text));
        }

        /// <summary>
        /// Encrypt a string that was encoded with specific encoding.
        /// </summary>
        /// <param name="sText">Text</param>
        /// <param name="encoding">Encoding that was used encode the string</param>
        /// <returns></returns>
        public byte[]   Encrypt(string  sText, Encoding encoding)
        {
            return m_provider.Encrypt(encoding.GetBytes(sText));
        }

        /// <summary>
        /// Encrypt a binary data
        /// </summary>
        /// <param name="data">Binary data</param>
        /// <returns>Encrypted data</returns>
        public byte[]   Encrypt(byte[]  data)
        {
            return m_provider.Encrypt(data);
        }

        /// <summary>
        /// Encrypt a UTF8 string and encode the encrypted data with base 64 encoder.
        /// </summary>
        /// <param name="sUtf8Text">UTF8 string to be encrypted</param>
        /// <returns>Base 64 string</returns>
        public string   EncryptToBase64Text(string  sUtf8Text)
        {
            byte[] data = m_provider.Encrypt(Encoding.UTF8.GetBytes(sUtf8Text));
            // Base 64 makes the ciphertext printable. Decrypt(string), DecryptToUtf8Text and
            // DecryptToText undo it by decoding first. For example, 16 encrypted bytes give a
            // 24-character string.
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Encrypt a string of a given encoding and encode the encrypted data 
        /// with base 64 encoder.
        /// </summary>
        /// <param name="sText">Text to be encrypted</param>
        /// <param name="encoding">Encoding that was used to encode the string</param>
        /// <returns>Base 64 string </returns>
        public string   EncryptToBase64Text(string  sText, Encoding encoding)
        {
            byte[] data = m_provider.Encrypt(encoding.GetBytes(sText));
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Decodes a Base 64 string and decrypts the result of that operation.
        /// </summary>
        /// <param name="sBase64Text">Base 64 string</param>
        /// <returns>Decoded and decrypted data</returns>
        public byte[]   Decrypt(string    sBase64Text)
        {
            // There is no empty-string shortcut here. An empty string decodes to a zero-length
            // array, which is still passed to the provider.
            byte[] data = Convert.FromBase64String(sBase64Text);
            return m_provider.Decrypt(data);
        }

        /// <summary>
        /// Decrypts a given binary data
        /// </summary>
        /// <param name="data">Encrypted binary data</param>
        /// <returns>Decrypted data</returns>
        public byte[]   Decrypt(byte[]  data)
        {
            return m_provider.Decrypt(data);
        }

        /// <summary>
        /// Decodes and then decrypts a base 64 stirng and returns the result 
        /// as a UTF8 string.
        /// </summary>
        /// <param name="sBase64Text">Base 64 string</param>
        /// <returns>'Raw' data</returns>
        public string   DecryptToUtf8Text(string    sBase64Text)
        {
            // Empty input returns an empty string without calling the provider. A null input
            // throws when Length is read.
            if (sBase64Text.Length == 0)
                return string.Empty;

            byte[] data = Convert.FromBase64String(sBase64Text);
            byte[] res = m_provider.Decrypt(data);
            // The decrypted bytes are read as UTF-8. Plaintext encrypted with another encoding may
            // come back as wrong characters.
            return Encoding.UTF8.GetString(res, 0, res.Length);
        }

        /// <summary>
        /// Decrypts and encrypted data and returns the result as a UTF8 string.
        /// </summary>
        /// <param name="data">Encrypted data</param>
        /// <returns>String encoded with UTF</returns>
        public string   DecryptUtf8Text(byte[] data)
        {
            byte[] res = m_provider.Decrypt(data);
            return Encoding.UTF8.GetString(res, 0, res.Length);
        }

        /// <summary>
        /// Decodes and then decrypts a base 64 stirng and returns the result 
        /// as a string of a given encoding.
        /// </summary>
        /// <param name="sBase64Text">Base 64 string</param>
        /// <param name="encoding">Encoding to be used when forming the result string</param>
        /// <returns>'Raw' data</returns>
        public string   DecryptToText(string    sBase64Text, 
                                        Encoding encoding)
        {
            // Same empty-input shortcut as DecryptToUtf8Text.
            if (sBase64Text.Length == 0)
                return string.Empty;

            byte[] data = Convert.FromBase64String(sBase64Text);
            byte[] res = m_provider.Decrypt(data);
            return encoding.GetString(res, 0, res.Length);
        }

        /// <summary>
        /// Decrypts and encrypted data and returns the result as a string of a given encoding.
        /// </summary>
        /// <param name="data">Encrypted data</param>
        /// <param name="encoding">Encoding to be used when forming a string</param>
        /// <returns></returns>
        public string   DecryptToText(byte[]    data, 
                                        Encoding encoding)
        {
            byte[] res = m_provider.Decrypt(data);
            return encoding.GetString(res, 0, res.Length);
        }
    }
}
