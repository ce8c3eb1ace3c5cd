using System;

namespace appupdatercommon.utilities
{
    public static class SignatureUtility
    {
        public static bool ValidateSignatureFromXml(string xml, string tag, string publicKey, string hashAttribute, string replacement, out string error)
        {
            throw new NotImplementedException();
        }

        public static string OpenSslKeyToXml(string base64, out string message)
        {
            throw new NotImplementedException();
        }

        public static bool ValidateFileHash(byte[] data, string hash)
        {
            throw new NotImplementedException();
        }

        public static byte[] ComputeHash(byte[] data)
        {
            throw new NotImplementedException();
        }
    }
}
