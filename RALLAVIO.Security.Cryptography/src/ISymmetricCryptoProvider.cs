namespace RALLAVIO.Security.Cryptography
{
    /// <summary>
    /// Cryptographic provider with one key that both encrypts and decrypts
    /// </summary>
    public interface ISymmetricCryptoProvider
    {
    }
}
