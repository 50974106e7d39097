using System;
using System.Security.Cryptography;

namespace RALLAVIO.Security.Cryptography.DigitalSignature
{
    public class DsaProvider : ICryptoProvider, IDigitalSignatureProvider
	{
        protected DSACryptoServiceProvider  m_provider;
        protected bool                      m_bHidePrivateKey;

        /// <summary>
        /// Defualt constructor.
        /// </summary>
		public DsaProvider()
		{
            m_provider = new DSACryptoServiceProvider();
		}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parameters">Parameters</param>
		public DsaProvider(DSAParameters parameters)
		{
            m_provider = new DSACryptoServiceProvider();
            m_provider.ImportParameters(parameters);
		}

        /// <summary>
        /// Flag that sets whether private key is hidden when exported.
        /// </summary>
        public bool HidePrivateKey
        {
            get { return m_bHidePrivateKey; }
            set { m_bHidePrivateKey = value; }
        }

        byte[] ICryptoProvider.Encrypt(byte[] data)
        {
            throw new InvalidOperationException("Encrypt() is not implemented on DsaProvider");
        }

        byte[] ICryptoProvider.Decrypt(byte[] data)
        {
            throw new InvalidOperationException("Decrypt() is not implemented on DsaProvider");
        }

        /// <summary>
        /// Cryptographic key
        /// </summary>
        public ICryptoKey CryptoKey
        {
            get 
            {
                return new DsaKey(m_provider.ExportParameters(!m_bHidePrivateKey));
            }

            set 
            {
                DsaKey key = (DsaKey)value;
                m_provider.ImportParameters(key);
            }
        }

        /// <summary>
        /// Generate a hash of a binary data. DSA uses SHA1 algorithm for this.
        /// </summary>
        /// <param name="data">Binary data</param>
        /// <returns>SHA! hash</returns>
        public byte[]   GetHash(byte[] data)
        {
            SHA1            sha1;
            byte[]          hash;

            sha1 = new SHA1Managed();
            hash = sha1.ComputeHash(data);
            return hash;
        }


        /// <summary>
        /// Sign a given hash data
        /// </summary>
        /// <param name="sha1_hash">SHA1 hash data</param>
        /// <returns>Signature</returns>
        public byte[]   Sign(byte[]    sha1_hash)
        {
            DSASignatureFormatter   sig = new DSASignatureFormatter(m_provider);
            sig.SetHashAlgorithm("SHA1");
            return sig.CreateSignature(sha1_hash);
        }

        /// <summary>
        /// Verify a signature 
        /// </summary>
        /// <param name="sha1_hash">SHA1 hash data</param>
        /// <param name="signature">Signature</param>
        /// <returns>Signature verification result</returns>
        public bool Verify(byte[]  sha1_hash, byte[]   signature)
        {
            DSASignatureDeformatter dsaDeformatter = 
                                        new DSASignatureDeformatter(m_provider);

            // Set to SHA1 because DSA always uses SHA1.
            dsaDeformatter.SetHashAlgorithm("SHA1");

            // Verify signature
            return dsaDeformatter.VerifySignature(sha1_hash, signature);
        }
    }
}
