/*
 * Contract to encrypt and decrypt strings and to generate a password whose length defaults to 32.
 */
namespace Jalrarix.Services.Interfaces
{
    public interface ISecurityService
    {
        string Encrypt(string plainText);
        string Decrypt(string encryptedText);
        string GenerateSecurePassword(int length = 32);
    }
}
