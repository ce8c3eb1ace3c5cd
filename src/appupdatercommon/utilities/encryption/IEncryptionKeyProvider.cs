/*
 * Supplies the key bytes and the key size. Rijndael256 passes KeySize to AES, which counts it in
 * bits.
 */
namespace appupdatercommon.utilities.encryption
{
    public interface IEncryptionKeyProvider
    {
        byte[] Key { get; }
        int KeySize { get; }
    }
}
