using System;
using System.Security.Cryptography;
using System.Text;

namespace RALLAVIO.Security.Cryptography.Hash
{
	/// <summary>
	/// Derives a fixed-size byte array from a password with PasswordDeriveBytes and a constant
	/// salt. The same password therefore always gives the same bytes and hex string, and every
	/// comparison goes through that string.
	/// </summary>
	public class PasswordHash
	{
        /// <summary>
        /// Number of bytes requested from PasswordDeriveBytes; Size also reports it.
        /// </summary>
        protected const int m_nSize     = 24;

        //
        // Salt
        //
        protected static readonly byte[] m_salt   = {0x01, 0x02, 0x03};

		protected byte[]	m_hash;
		protected string	m_sHash	= "";

        /// <summary>
        /// Constructor
        /// </summary>
		public PasswordHash(string sPassword)
		{
            PasswordDeriveBytes	passkey = new PasswordDeriveBytes(sPassword,
																    m_salt);
            m_hash = passkey.GetBytes(m_nSize);

            StringBuilder   sb  = new StringBuilder();
            foreach(byte b in m_hash)
                sb.Append(b.ToString("X"));
            m_sHash = sb.ToString();
		}

        /// <summary>
        /// Hash data size
        /// </summary>
		public int  Size
        {
            get { return m_nSize;}
        }

        /// <summary>
        /// Binary hash data
        /// </summary>
		public byte[]   BinaryHash
        {
            get { return m_hash;}
        }

        /// <summary>
        /// Overide from System.Object.
        /// </summary>
        /// <returns></returns>
        public override string  ToString()
        {
            return m_sHash;
        }

        /// <summary>
        /// Hash string.
        /// </summary>
        public string  Hash
        {
            get { return ToString();}
        }

        /// <summary>
        /// Implicitely cast to string type
        /// </summary>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public static implicit operator string(PasswordHash pwd)
        {
            return pwd.ToString();
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="pwd"></param>
        /// <param name="sPasswordHash"></param>
        /// <returns></returns>
        public static bool operator==(PasswordHash pwd, string sPasswordHash)
        {
            // The hex strings are compared ordinally and case-sensitively, so a lowercase copy
            // never matches.
            return pwd.ToString()==sPasswordHash;
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="pwd"></param>
        /// <param name="sPasswordHash"></param>
        /// <returns></returns>
        public static bool operator!=(PasswordHash pwd, string sPasswordHash)
        {
            return pwd.ToString()!=sPasswordHash;
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="sPasswordHash"></param>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public static bool operator==(string sPasswordHash, PasswordHash pwd)
        {
            return pwd.ToString()==sPasswordHash;
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="sPasswordHash"></param>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public static bool operator!=(string sPasswordHash, PasswordHash pwd)
        {
            return pwd.ToString()!=sPasswordHash;
        }

        public static bool operator==(PasswordHash pwd1, PasswordHash pwd2)
        {
            return pwd1.ToString()==pwd2.ToString();
        }

        public static bool operator!=(PasswordHash pwd1, PasswordHash pwd2)
        {
            return pwd1.ToString()!=pwd2.ToString();
        }

        /// <summary>
        /// Compares against the argument's ToString, so a plain string holding the same hex also
        /// counts as equal.
        /// </summary>
        public override bool    Equals(object   oPwd)
        {
            return ToString()==oPwd.ToString();
        }

        public override int GetHashCode()
        {
            // Hashes the same string that Equals compares, so equal objects get equal hash codes.
            return m_sHash.GetHashCode();
        }
    }
}
