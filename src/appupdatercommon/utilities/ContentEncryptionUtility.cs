using System;
using System.Text;
using appupdatercore.controllers;

namespace appupdatercommon.utilities
{
    public static class ContentEncryptionUtility
    {
        /// <summary>
        /// Decodes the base64 text and decrypts it with the application's key (ApplicationController.InitializeDecryptor).
        /// </summary>
        /// <returns>the UTF-8 plain text</returns>
        public static string DecodeDecrypt(string encoded)
        {
            ApplicationController.Instance.InitializeDecryptor();
            byte[] plain = ApplicationController.Instance.AesDecryptor.Decrypt(Convert.FromBase64String(encoded), ApplicationController.Instance.AesDecryptionKey);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
