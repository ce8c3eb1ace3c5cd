using System;
using System.IO;
using System.Security.Cryptography;
using appupdatercommon.utilities.encryption;
using appupdatercore.controllers;
using appupdatercore.models;

namespace appupdatercore.utility.encryption
{
    /// <summary>
    /// Handles the logic of retrieving an encryption key from a file
    /// </summary>
    class FileBackedKeyProvider : IEncryptionKeyProvider
    {
        const string KeyBackupCacheDir = @"akp";
        const string KeyBackupCacheFile = @"melvato_ekfd.bin";

        /// <summary>
        /// Create the provider and parse the key provided
        /// </summary>
        public FileBackedKeyProvider(string filename = null)
        {
            // Key stays null whenever the builds list or hint is missing, or when the file cannot
            // be read or fails the check. Errors are logged, never thrown.
            Key = null;
            
            if (filename == null) // use default
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                appDataPath = Path.Combine(appDataPath, "MelvaTo");
                BuildIdentifier[] builds = ApplicationController.Instance.ExecutionRequest.Builds;
                if(null != builds && builds.Length > 0)
                { // Not expecting this to ever be null but in case it is, fail properly
                    string buildHint = builds[0].ExtractHintFromID();
                    // Path is CommonApplicationData\MelvaTo\<hint>\cache\akp\melvato_ekfd.bin.
                    // Only the first build is used for the hint.
                    if(null != buildHint) filename = Path.Combine(Path.Combine(Path.Combine(Path.Combine(appDataPath, buildHint), @"cache"),
                                      KeyBackupCacheDir), KeyBackupCacheFile);
                }
                // This case returns without logging anything.
                if(null == filename) return; //Missing builds list? Unparseable build with no hint?
            }

            try
            {
                byte[] keyFileData = File.ReadAllBytes(filename);
                
                if (ParseKey(keyFileData)) return; // Worked... 

                Logger.Instance.Error("Could not parse the data in " + filename);
                Key = null;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("There was an error processing the key data:  " + e);
                Key = null;
            }
        }

        public byte[] Key { get; private set; }

        /// <summary>
        /// 256 bits, matching the 32-byte Key.
        /// </summary>
        public int KeySize {
            get { return 256; }
        }

        /// <summary>
        /// Converts obfuscated key data that has the layout :
        /// * 1 byte - offset of the key within the data
        /// * SHA1 of the bytes from offset 21 to the end (20 bytes)
        /// * Rest of the data, holding the key bytes at the given offset
        /// The data must be at least 256 bytes long;
        /// the actual encryption key is 32 bytes in size.
        /// </summary>
        /// <param name="obfuscatedKey">byte array containing obfuscated key data</param>
        /// <returns>Boolean success/fail</returns>
        private bool ParseKey(byte[] obfuscatedKey)
        {
            Key = null;
            if(null == obfuscatedKey || obfuscatedKey.Length < 256) return false;
            
            // validate the hash of the rest of the file
            var sha = SHA1.Create();
            // Hashes bytes 21 to 255 only, 235 bytes in all. Anything after byte 255 is not
            // covered by the check.
            var correct = sha.ComputeHash(obfuscatedKey, 21, 235);
            // Bytes 1 to 20 hold the expected SHA1 digest.
            for(int i=0;i<20;i++) if(correct[i] != obfuscatedKey[i+1]) return false;
            
            Key = new byte[32];
            // The offset is a single byte, 0 to 255. If offset+32 exceeds the data length,
            // Array.Copy throws, and the constructor's catch resets Key to null. For example, a
            // 256-byte file needs an offset of at most 224.
            var offset = obfuscatedKey[0];
            Array.Copy(obfuscatedKey, offset, Key, 0, 32);

            return true;
        }
    }

}
