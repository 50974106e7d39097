namespace RALLAVIO.Security.Cryptography
{
    /// <summary>
    /// Interface for a ryptographic provider 
    /// It will have internal crypto object based on its type-
    /// </summary>
    public interface ICryptoProvider
    {
        /// <summary>
        /// Encrypt a binary data
        /// </summary>
        /// <param name="data">Binary data</param>
        /// <returns>Encrypted bynary data</returns>
        byte[]  Encrypt(byte[]  data);

        /// <summary>
        /// Decrypt a binary data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        byte[] Decrypt(byte[] data);

        /// <summary>
        /// Cryptographic key
        /// </summary>
        ICryptoKey CryptoKey { get; set; }
    }
}
