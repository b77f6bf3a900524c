/*
 * Declares string encryption and the matching decryption of its output.
 */
namespace Talnomex.Backend.Services.Security
{
    public interface IEncryptionService
    {
        string Encrypt(string plainText);
        string Decrypt(string cipherText);
    }
}
