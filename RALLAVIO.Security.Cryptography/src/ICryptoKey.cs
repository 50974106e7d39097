namespace RALLAVIO.Security.Cryptography
{
    /// <summary>
    /// Cryptographic key held by a provider and saved in a key file
    /// </summary>
    public interface ICryptoKey
    {
    }
}
