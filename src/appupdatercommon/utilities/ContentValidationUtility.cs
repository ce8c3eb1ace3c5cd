using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace appupdatercommon.utilities
{
    public static class ContentValidationUtility
    {
        public static void InstallCertificateToStore(string store, StoreLocation location, X509Certificate2 certificate) { throw new NotImplementedException(); }
        public static X509Certificate2 LoadCertificateFromSignedFile(string path) { throw new NotImplementedException(); }
        public static bool VerifyCertificateOnFile(string path) { throw new NotImplementedException(); }
        public static bool FindCertificateInStore(string store, StoreLocation location, X509Certificate2 certificate) { throw new NotImplementedException(); }
        public static string LoadCertificateFromPemFile(string path) { throw new NotImplementedException(); }
        public static List<X509Certificate2> LoadCertificatesFromStore(string store, StoreLocation location) { throw new NotImplementedException(); }
        public static X509Certificate2 ValidateSignatureAsSHA512FromXMLNode(List<X509Certificate2> certificates, XmlNode node, string attribute) { throw new NotImplementedException(); }
        public static byte[] HexStringToByteArray(string hex) { throw new NotImplementedException(); }
        public static X509Certificate2 FindCertificateInStoreFromSerial(string store, StoreLocation location, string serial) { throw new NotImplementedException(); }
        public static byte[] ComputeSHA512HashForFile(string path) { throw new NotImplementedException(); }
        public static X509Certificate2 FindCertificateInStoreUsingSHA512Signature(string store, StoreLocation location, byte[] hash, byte[] signature) { throw new NotImplementedException(); }
        public static X509Certificate2 VerifyCertificateFromCerFile(string path, DateTime time) { throw new NotImplementedException(); }
        public static byte[] ComputeSHA512Hash(byte[] data) { throw new NotImplementedException(); }
        public static string ToHex(byte[] data) { throw new NotImplementedException(); }
    }
}
