namespace RALLAVIO.Security.Cryptography
{
    /// <summary>
    /// Cryptographic provider with a public and a private key
    /// </summary>
    public interface IAsymmetricCryptoProvider
    {
    }
}
