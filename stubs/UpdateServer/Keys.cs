// Stand-in for the vendor's signing keys: the test vendor certificate C (keys/vendor.cer, vendor.pvk,
// vendor.spc, made with Mono's makecert and cert2spc) and the test document key D (keys/document_key.xml).
// Signs with either (RSA PKCS#1 v1.5 over SHA-512), Authenticode-signs files with C through Mono's signcode,
// and writes public keys as DER SubjectPublicKeyInfo.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Mono.Security.Authenticode;

namespace UpdateServer
{
    public class Keys
    {
        public string Folder { get; private set; }
        public X509Certificate2 VendorCertificate { get; private set; }
        public RSA VendorKey { get; private set; }
        public RSA DocumentKey { get; private set; }

        public string VendorCerPath
        {
            get { return Path.Combine(Folder, "vendor.cer"); }
        }

        public static Keys Load()
        {
            Keys keys = new Keys();
            keys.Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keys");
            keys.VendorCertificate = new X509Certificate2(keys.VendorCerPath);
            keys.VendorKey = PrivateKey.CreateFromFile(Path.Combine(keys.Folder, "vendor.pvk")).RSA;
            RSACryptoServiceProvider document = new RSACryptoServiceProvider();
            document.FromXmlString(File.ReadAllText(Path.Combine(keys.Folder, "document_key.xml")));
            keys.DocumentKey = document;
            return keys;
        }

        public static byte[] Sha512(byte[] data)
        {
            using (SHA512 sha = SHA512.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(data));
            }
        }

        // RSA PKCS#1 v1.5 signature over the SHA-512 digest of data, hex.
        public static string Sign(RSA key, byte[] data)
        {
            RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(key);
            formatter.SetHashAlgorithm("SHA512");
            return Hex(formatter.CreateSignature(Sha512(data)));
        }

        public static string SignText(RSA key, string text)
        {
            return Sign(key, new UTF8Encoding(false).GetBytes(text));
        }

        public static string Hex(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        // Authenticode-signs the file in place with C (Mono's signcode).
        public void SignFile(string path)
        {
            ProcessStartInfo psi = new ProcessStartInfo("signcode");
            psi.Arguments = "-spc \"" + Path.Combine(Folder, "vendor.spc") + "\" -v \"" + Path.Combine(Folder, "vendor.pvk") +
                            "\" -a sha256 -$ commercial -n \"PelviMex test\" \"" + path + "\"";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process process = Process.Start(psi))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0 || !output.Contains("Success"))
                {
                    throw new Exception("signcode failed on " + path + ": " + output);
                }
            }
            if (File.Exists(path + ".bak"))
            {
                File.Delete(path + ".bak");
            }
        }

        // DER SubjectPublicKeyInfo of an RSA public key.
        public static byte[] SubjectPublicKeyInfo(RSA key)
        {
            RSAParameters p = key.ExportParameters(false);
            byte[] rsaPublicKey = Der(0x30, Concat(DerInteger(p.Modulus), DerInteger(p.Exponent)));
            byte[] algorithm = Der(0x30, Concat(
                new byte[] { 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01 },
                new byte[] { 0x05, 0x00 }));
            byte[] bitString = Der(0x03, Concat(new byte[] { 0x00 }, rsaPublicKey));
            return Der(0x30, Concat(algorithm, bitString));
        }

        public static string Pem(byte[] spki)
        {
            string base64 = Convert.ToBase64String(spki);
            StringBuilder sb = new StringBuilder();
            sb.Append("-----BEGIN PUBLIC KEY-----\n");
            for (int i = 0; i < base64.Length; i += 64)
            {
                sb.Append(base64.Substring(i, Math.Min(64, base64.Length - i)));
                sb.Append("\n");
            }
            sb.Append("-----END PUBLIC KEY-----\n");
            return sb.ToString();
        }

        private static byte[] DerInteger(byte[] unsigned)
        {
            int start = 0;
            while (start < unsigned.Length - 1 && unsigned[start] == 0)
            {
                start++;
            }
            byte[] trimmed = new byte[unsigned.Length - start];
            Array.Copy(unsigned, start, trimmed, 0, trimmed.Length);
            if ((trimmed[0] & 0x80) != 0)
            {
                trimmed = Concat(new byte[] { 0x00 }, trimmed);
            }
            return Der(0x02, trimmed);
        }

        private static byte[] Der(byte tag, byte[] content)
        {
            byte[] length;
            if (content.Length < 0x80)
            {
                length = new byte[] { (byte)content.Length };
            }
            else if (content.Length < 0x100)
            {
                length = new byte[] { 0x81, (byte)content.Length };
            }
            else
            {
                length = new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            }
            return Concat(new byte[] { tag }, Concat(length, content));
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] result = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, result, 0, a.Length);
            Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
            return result;
        }
    }
}
