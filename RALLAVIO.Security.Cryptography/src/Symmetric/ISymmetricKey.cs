/*
 * Exposes a symmetric key's bytes and initialization vector as settable properties.
 */
namespace RALLAVIO.Security.Cryptography.Symmetric
{
    /// <summary>
    /// Symmetric key interface
    /// </summary>
    public interface ISymmetricKey
    {
        byte[]  Key
        {
            get;
            set;
        }

        byte[] IVector
        {
            get;
            set;
        }

    }
}
