using System;
using System.IO;

namespace RALLAVIO.Security.Cryptography
{
    /// <summary>
    /// Saves the provider's CryptoKey to a file and loads it back into the same provider. The
    /// provider is held by reference.
    /// </summary>
    public class KeyFile
    {
        protected string        m_sFile;
        protected ICryptoProvider m_provider;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sFile">Binary encrypted file where key is stored</param>
        /// <param name="provider">Cryptographic provider where key will be loadel into. It has to be already 'open' to load the key.</param>
        public KeyFile(string    sFile, 
                        ICryptoProvider provider)
        {
            m_sFile     = sFile;
            m_provider  = provider;
        }

        /// <summary>
        /// Cryptographic provider
        /// </summary>
        public ICryptoProvider Provider
        {
            get { return m_provider; }
        }

        /// <summary>
        /// Load key
        /// </summary>
        public void Load()
        {
            ICryptoKey key = (ICryptoKey)RALLAVIO.Common.FilePersistence.Load(m_sFile, null);
            // A null result from FilePersistence.Load is reported as a missing file. The
            // provider's existing key is then left unchanged.
            if (key == null)
                throw new Exception(string.Format("File does not exist: {0}", m_sFile));

            // Replaces the provider's current key. Every later call on that provider uses the
            // loaded key.
            m_provider.CryptoKey = key;
        }

        /// <summary>
        /// Save to the key file
        /// </summary>
        public void Save()
        {
            RALLAVIO.Common.FilePersistence.Save(m_provider.CryptoKey, m_sFile);
        }
    }
}
