namespace RALLAVIO.Security.Cryptography.DigitalSignature
{
	/// <summary>
	/// Interface for a cryptographic provider that supports digital signatures.
	/// </summary>
	public interface IDigitalSignatureProvider
	{
        /// <summary>
        /// Generate a hash of a binary data
        /// </summary>
        /// <param key="data"></param>
        /// <returns></returns>
        byte[] GetHash(byte[] data);

        /// <summary>
        /// Sign a given hash data
        /// </summary>
        /// <param key="hash"></param>
        /// <returns></returns>
		byte[] Sign(byte[] hash);

        /// <summary>
        /// Verify a signature 
        /// </summary>
        /// <param key="hash"></param>
        /// <param key="signature"></param>
        /// <returns></returns>
		bool Verify(byte[] hash, byte[] signature);

        /// <summary>
        /// Cryptographic key
        /// </summary>
        ICryptoKey CryptoKey { get; set; }
	}
}
