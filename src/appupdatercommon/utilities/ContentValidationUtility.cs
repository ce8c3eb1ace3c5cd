using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using appupdatercore.utility;
using Mono.Security.Authenticode;

namespace appupdatercommon.utilities
{
    public static class ContentValidationUtility
    {
        private const string PemPublicKeyBegin = "-----BEGIN PUBLIC KEY-----";
        private const string PemPublicKeyEnd = "-----END PUBLIC KEY-----";

        /// <summary>
        /// Adds the certificate to the named store (created when missing).
        /// </summary>
        public static void InstallCertificateToStore(string store, StoreLocation location, X509Certificate2 certificate)
        {
            X509Store x509Store = new X509Store(store, location);
            try
            {
                x509Store.Open(OpenFlags.ReadWrite);
                x509Store.Add(certificate);
            }
            finally
            {
                x509Store.Close();
            }
        }

        /// <summary>
        /// The certificate that signed the file (Authenticode), whether or not the signature still holds; null when the file is not signed.
        /// </summary>
        public static X509Certificate2 LoadCertificateFromSignedFile(string path)
        {
            AuthenticodeDeformatter deformatter = new AuthenticodeDeformatter(path);
            if (deformatter.SigningCertificate == null)
            {
                Logger.Instance.Error("No signing certificate on " + path);
                return null;
            }
            return new X509Certificate2(deformatter.SigningCertificate.RawData);
        }

        /// <summary>
        /// True when the file's Authenticode signature is intact: the file hashes to the signed hash and the PKCS#7 signature verifies.
        /// The certificate need not chain to a trusted root.
        /// </summary>
        public static bool VerifyCertificateOnFile(string path)
        {
            AuthenticodeDeformatter deformatter = new AuthenticodeDeformatter(path);

            // Reason 1: no signature (or unreadable), 2: the file changed after signing, 5: unsupported hash,
            // 7: no signer certificate or the signed content does not match its digest (SigningCertificate is null then).
            // A PKCS#7 signature that does not verify reads 6 (no trusted root), as an intact one from an untrusted root does,
            // so the signature itself is checked with SignedCms.
            int reason = deformatter.Reason;
            if (deformatter.SigningCertificate == null || reason == 1 || reason == 2)
            {
                Logger.Instance.Error("Authenticode signature on " + path + " is missing or the file was changed (reason " + reason + ")");
                return false;
            }

            try
            {
                SignedCms cms = new SignedCms();
                cms.Decode(deformatter.Signature);
                cms.CheckSignature(true);
                return true;
            }
            catch (CryptographicException e)
            {
                Logger.Instance.Error("Authenticode signature on " + path + " does not verify: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the store holds this certificate (same thumbprint).
        /// </summary>
        public static bool FindCertificateInStore(string store, StoreLocation location, X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return false;
            }
            foreach (X509Certificate2 candidate in LoadCertificatesFromStore(store, location))
            {
                if (string.Equals(candidate.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a PEM "PUBLIC KEY" file and returns the RSA public key in XML form; null when it holds none.
        /// </summary>
        public static string LoadCertificateFromPemFile(string path)
        {
            string pem = File.ReadAllText(path);
            int begin = pem.IndexOf(PemPublicKeyBegin, StringComparison.Ordinal);
            int end = begin < 0 ? -1 : pem.IndexOf(PemPublicKeyEnd, begin, StringComparison.Ordinal);
            if (end < 0)
            {
                Logger.Instance.Error("No PEM public key in " + path);
                return null;
            }

            begin += PemPublicKeyBegin.Length;
            string message;
            string publicKey = SignatureUtility.OpenSslKeyToXml(pem.Substring(begin, end - begin), out message);
            if (publicKey == null)
            {
                Logger.Instance.Error("Bad PEM public key in " + path + ": " + message);
            }
            return publicKey;
        }

        /// <summary>
        /// Every certificate in the store.
        /// </summary>
        public static List<X509Certificate2> LoadCertificatesFromStore(string store, StoreLocation location)
        {
            List<X509Certificate2> certificates = new List<X509Certificate2>();
            X509Store x509Store = new X509Store(store, location);
            try
            {
                x509Store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 certificate in x509Store.Certificates)
                {
                    certificates.Add(certificate);
                }
            }
            finally
            {
                x509Store.Close();
            }
            return certificates;
        }

        /// <summary>
        /// The certificate, among those given, whose serial number is in the node's attribute and whose key verifies
        /// the node's "hash" attribute as a SHA-512 signature of the node's InnerXml (UTF-8); null when none does.
        /// </summary>
        public static X509Certificate2 ValidateSignatureAsSHA512FromXMLNode(List<X509Certificate2> certificates, XmlNode node, string attribute)
        {
            if (certificates == null || node == null || node.Attributes == null || node.Attributes[attribute] == null || node.Attributes["hash"] == null)
            {
                return null;
            }

            string serial = node.Attributes[attribute].Value;
            byte[] signature = HexStringToByteArray(node.Attributes["hash"].Value);
            byte[] hash = ComputeSHA512Hash(new UTF8Encoding(false).GetBytes(node.InnerXml));
            foreach (X509Certificate2 certificate in certificates)
            {
                if (string.Equals(certificate.SerialNumber, serial, StringComparison.OrdinalIgnoreCase) && VerifySHA512Hash(certificate, hash, signature))
                {
                    return certificate;
                }
            }
            return null;
        }

        /// <summary>
        /// Bytes of a hex string (either case).
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("Hex string of odd length: " + hex);
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// The store's certificate with this serial number (hex, either case); null when none.
        /// </summary>
        public static X509Certificate2 FindCertificateInStoreFromSerial(string store, StoreLocation location, string serial)
        {
            foreach (X509Certificate2 certificate in LoadCertificatesFromStore(store, location))
            {
                if (string.Equals(certificate.SerialNumber, serial, StringComparison.OrdinalIgnoreCase))
                {
                    return certificate;
                }
            }
            return null;
        }

        /// <summary>
        /// SHA-512 of the file's bytes.
        /// </summary>
        public static byte[] ComputeSHA512HashForFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA512 sha = SHA512.Create())
            {
                return sha.ComputeHash(stream);
            }
        }

        /// <summary>
        /// The store's certificate whose RSA key verifies signature over the SHA-512 digest hash; null when none does.
        /// </summary>
        public static X509Certificate2 FindCertificateInStoreUsingSHA512Signature(string store, StoreLocation location, byte[] hash, byte[] signature)
        {
            foreach (X509Certificate2 certificate in LoadCertificatesFromStore(store, location))
            {
                if (VerifySHA512Hash(certificate, hash, signature))
                {
                    return certificate;
                }
            }
            return null;
        }

        /// <summary>
        /// Loads a .cer file; null when it cannot be read or, unless time is DateTime.MinValue, the certificate is not valid at that time.
        /// </summary>
        public static X509Certificate2 VerifyCertificateFromCerFile(string path, DateTime time)
        {
            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Cannot load certificate " + path + ": " + e.Message);
                return null;
            }

            if (time != DateTime.MinValue)
            {
                DateTime localTime = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
                if (localTime < certificate.NotBefore || localTime > certificate.NotAfter)
                {
                    Logger.Instance.Error("Certificate " + path + " is not valid at " + time + " (" + certificate.NotBefore + " - " + certificate.NotAfter + ")");
                    return null;
                }
            }
            return certificate;
        }

        /// <summary>
        /// SHA-512 of data.
        /// </summary>
        public static byte[] ComputeSHA512Hash(byte[] data)
        {
            using (SHA512 sha = SHA512.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// Lower-case hex of data.
        /// </summary>
        public static string ToHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }

        private static bool VerifySHA512Hash(X509Certificate2 certificate, byte[] hash, byte[] signature)
        {
            try
            {
                RSACryptoServiceProvider rsa = certificate.PublicKey.Key as RSACryptoServiceProvider;
                return rsa != null && rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA512"), signature);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
