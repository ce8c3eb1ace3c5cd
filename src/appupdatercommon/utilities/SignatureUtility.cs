using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Security;

namespace appupdatercommon.utilities
{
    public static class SignatureUtility
    {
        private const string RsaEncryptionOid = "1.2.840.113549.1.1.1";

        /// <summary>
        /// Checks the RSA (PKCS#1 v1.5, SHA-512) signature held in attribute hashAttribute of the first element named tag.
        /// The signed text is the document as given with that attribute's value replaced by replacement.
        /// </summary>
        public static bool ValidateSignatureFromXml(string xml, string tag, string publicKey, string hashAttribute, string replacement, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(xml))
            {
                error = "No document to validate.";
                return false;
            }

            Match element = Regex.Match(xml, "<" + Regex.Escape(tag) + @"(\s[^>]*)?>");
            if (!element.Success)
            {
                error = "No element <" + tag + "> in the document.";
                return false;
            }

            Match attribute = Regex.Match(element.Value, @"\s" + Regex.Escape(hashAttribute) + @"\s*=\s*([""'])(.*?)\1");
            if (!attribute.Success)
            {
                error = "No attribute " + hashAttribute + " on <" + tag + ">.";
                return false;
            }

            Group value = attribute.Groups[2];
            int valueIndex = element.Index + value.Index;
            string signedText = xml.Substring(0, valueIndex) + replacement + xml.Substring(valueIndex + value.Length);

            byte[] signature;
            try
            {
                signature = ContentValidationUtility.HexStringToByteArray(value.Value);
            }
            catch (Exception e)
            {
                error = "The " + hashAttribute + " attribute of <" + tag + "> is not hex: " + e.Message;
                return false;
            }

            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKey);
                    if (!rsa.VerifyData(new UTF8Encoding(false).GetBytes(signedText), "SHA512", signature))
                    {
                        error = "The signature of <" + tag + "> does not match the document.";
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                error = "The public key could not check the signature of <" + tag + ">: " + e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts a base64 DER SubjectPublicKeyInfo (OpenSSL's "PUBLIC KEY") of an RSA key to the RSA.ToXmlString(false) form.
        /// Returns null, with the reason in message, when it is not one.
        /// </summary>
        public static string OpenSslKeyToXml(string base64, out string message)
        {
            message = null;
            try
            {
                // SEQUENCE { SEQUENCE { OID rsaEncryption, NULL }, BIT STRING { SEQUENCE { INTEGER modulus, INTEGER exponent } } }
                ASN1 spki = new ASN1(Convert.FromBase64String(base64));
                if (spki.Tag != 0x30 || spki.Count != 2 || spki[0].Count < 1 || ASN1Convert.ToOid(spki[0][0]) != RsaEncryptionOid || spki[1].Tag != 0x03)
                {
                    message = "Not an RSA SubjectPublicKeyInfo.";
                    return null;
                }

                // The BIT STRING's first byte counts the unused bits.
                byte[] bits = spki[1].Value;
                byte[] keyBytes = new byte[bits.Length - 1];
                Buffer.BlockCopy(bits, 1, keyBytes, 0, keyBytes.Length);
                ASN1 key = new ASN1(keyBytes);

                RSAParameters parameters = new RSAParameters();
                parameters.Modulus = TrimLeadingZeros(key[0].Value);
                parameters.Exponent = TrimLeadingZeros(key[1].Value);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(parameters);
                    return rsa.ToXmlString(false);
                }
            }
            catch (Exception e)
            {
                message = "Not an RSA SubjectPublicKeyInfo: " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// True when hash is the hex SHA-256 of data (either case).
        /// </summary>
        public static bool ValidateFileHash(byte[] data, string hash)
        {
            if (data == null || string.IsNullOrEmpty(hash))
            {
                return false;
            }
            return string.Equals(ContentValidationUtility.ToHex(ComputeHash(data)), hash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// SHA-256 of data.
        /// </summary>
        public static byte[] ComputeHash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        private static byte[] TrimLeadingZeros(byte[] value)
        {
            int start = 0;
            while (start < value.Length - 1 && value[start] == 0)
            {
                start++;
            }
            byte[] trimmed = new byte[value.Length - start];
            Buffer.BlockCopy(value, start, trimmed, 0, trimmed.Length);
            return trimmed;
        }
    }
}
