/*
 * Turns encrypted bytes into plain bytes, using the key supplied by an IEncryptionKeyProvider.
 */
namespace appupdatercommon.utilities.encryption
{
    public interface IDecryptor
    {
        byte[] Decrypt(byte[] data, IEncryptionKeyProvider keyProvider);
    }
}
