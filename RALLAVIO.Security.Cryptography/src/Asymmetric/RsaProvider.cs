using System.Security.Cryptography;

namespace RALLAVIO.Security.Cryptography.Asymmetric
{
    public class RsaProvider : IAsymmetricCryptoProvider, ICryptoProvider
    {
        protected RSACryptoServiceProvider m_provider;
        protected bool m_bOAEPPadding;
        protected bool m_bHidePrivateKey;

        /// <summary>
        /// Default constructor
        /// </summary>
        public RsaProvider()
        {
            m_provider = new RSACryptoServiceProvider();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public RsaProvider(RSAParameters parameters)
        {
            m_provider = new RSACryptoServiceProvider();
            m_provider.ImportParameters(parameters);
        }

        /// <summary>
        /// OAEP padding flag
        /// </summary>
        public bool OAEPPadding
        {
            get { return m_bOAEPPadding; }
            set { m_bOAEPPadding = value; }
        }

        /// <summary>
        /// Flag that sets whether private key is hidden when exported.
        /// RSAProvider always has private key when doing the encryption and therefore will  
        /// ALWAYS store the private key in the key field if this flag is not set (e.g. false)
        /// </summary>
        public bool HidePrivateKey
        {
            get { return m_bHidePrivateKey; }
            set { m_bHidePrivateKey = value; }
        }

        /// <summary>
        /// Encrypt a binary data
        /// </summary>
        /// <param name="data">Binary data</param>
        /// <returns></returns>
        public byte[] Encrypt(byte[] data)
        {
            return m_provider.Encrypt(data, m_bOAEPPadding);
        }

        /// <summary>
        /// Decrypt a binary data
        /// </summary>
        /// <param name="data">Binary data</param>
        /// <returns></returns>
        public byte[]  Decrypt(byte[] data)
        {
            return m_provider.Decrypt(data, m_bOAEPPadding);
        }

        /// <summary>
        /// Cryptographic key
        /// </summary>
        public ICryptoKey CryptoKey
        {
            get 
            {
                return new RsaKey(m_provider.ExportParameters(!m_bHidePrivateKey));
            }

            set 
            {
                RsaKey key = (RsaKey)value;
                m_provider.ImportParameters(key);
            }
        }
    }
}
