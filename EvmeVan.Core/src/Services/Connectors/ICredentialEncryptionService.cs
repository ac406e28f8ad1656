/*
 * Declares how credential strings are encrypted and decrypted, and how a value is checked for
 * being already encrypted.
 */
namespace EvmeVan.Core.Services.Connectors;

public interface ICredentialEncryptionService
{
    string Encrypt(string plaintext);
    string Decrypt(string ciphertext);
    bool IsEncrypted(string value);
}
