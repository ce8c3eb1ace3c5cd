using System;
using System.IO;
using System.Security.Cryptography;

namespace appupdatercommon.utilities.encryption
{
    /// <summary>
    /// AES with the provider's 256-bit key: the data is the 16-byte IV followed by the CBC, PKCS7-padded cipher text.
    /// </summary>
    public class Rijndael256 : IDecryptor
    {
        public byte[] Decrypt(byte[] data, IEncryptionKeyProvider keyProvider)
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = keyProvider.KeySize;
                aes.Key = keyProvider.Key;
                byte[] iv = new byte[16];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }
    }
}
