/*
 * Runs the update check as a background worker. DoWork first obtains a signed public key through
 * DownloadProtectedPublicKey and stores it on ApplicationController. It then cleans orphaned
 * downloads, attaches update URLs to the requested builds, loads each selected build's update
 * record, optionally runs rules, and may start billboard loading. Any step that yields an
 * ApplicationWorkerResult ends the work with that result in e.Result, and a check that passes
 * every step leaves e.Result unset. The key download accepts two response shapes: an auth_def
 * envelope that is validated against a bundled key file and whose cert_reqs entries install code
 * certificates into the LocalMachine store before its public_keys entry is read, or a single
 * element whose hash attribute must be verified by a certificate already in that store.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

using appupdatercommon.utilities;

using appupdatercore.common;
using appupdatercore.controllers;
using appupdatercore.managers;
using appupdatercore.models;
using appupdatercore.utility;
using Net = System.Net;
using System.Text;

namespace appupdatercore.applicationworkers
{
    /// <summary>
    /// Worker whose result is an ApplicationWorkerResult saying why the check stopped, or nothing
    /// when every step passed.
    /// </summary>
    class CheckForUpdatesApplicationWorker : ApplicationWorkerBase
    {
        /// <summary>
        /// Outcome of DownloadProtectedPublicKey; it only carries meaning when the returned key is
        /// null or empty, and DoWork maps it to an exit code.
        /// </summary>
        internal enum ProtectedKeyStatus { Success, ProxyAuthFailure, KeyFormatFailure, NoInternetConnection, EmptyUrlString, CertError }

        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Instance.Debug("Inside DoWork(), About to download DownloadProtectedPublicKey");
            ProtectedKeyStatus status;
            // The key is stored on ApplicationController before it is tested, so an empty key is
            // also what remains stored when the worker stops below.
            ApplicationController.Instance.PublicKey = DownloadProtectedPublicKey(SettingsManager.Instance.Value(AppConstants.URL_PUBLIC_KEY), out status);
            Logger.Instance.Debug("Inside DoWork(), Passed DownloadProtectedPublicKey");


            if (string.IsNullOrEmpty(ApplicationController.Instance.PublicKey))
            {
                // NoInternetConnection reaches the default branch and reports NoInternet; a
                // rejected auth_def signature returns null with status still Success, which also
                // lands in the default branch.
                switch (status)
                {
                    case ProtectedKeyStatus.ProxyAuthFailure:
                        e.Result = new ApplicationWorkerResult(appupdaterrules8.MeldanixExitCode.Proxy407, StringsManager.Instance.Value("proxy.407.prompt"));
                        break;

                    case ProtectedKeyStatus.KeyFormatFailure:
                        e.Result = new ApplicationWorkerResult(appupdaterrules8.MeldanixExitCode.InvalidPublicKeyFormat, StringsManager.Instance.Value("ui.network.failure.suggestions"));
                        break;

                    case ProtectedKeyStatus.EmptyUrlString:
                        e.Result = new ApplicationWorkerResult(appupdaterrules8.MeldanixExitCode.EmptyPublicKeyUrl, StringsManager.Instance.Value("ui.network.failure.suggestions"));
                        break;
                    
                    case ProtectedKeyStatus.CertError:
                        e.Result = new ApplicationWorkerResult(appupdaterrules8.MeldanixExitCode.CertNotFoundToVerifyXml, StringsManager.Instance.Value("ui.network.failure.suggestions"));
                        break;
                        
                    default:
                        e.Result = new ApplicationWorkerResult(appupdaterrules8.MeldanixExitCode.NoInternet, StringsManager.Instance.Value("ui.network.failure.suggestions"));
                        break;
                }

                return;
            }


            // Only reached once a public key is in hand, since every earlier exit returns before
            // this call.
            BuildUpdateManager.CleanOrphanedDownloads();

            // A non-null result from attaching update URLs becomes the worker's result unchanged
            // and stops the check.
            ApplicationWorkerResult result = BuildUpdateManager.DownloadAndAttachBuildUpdateUrls();
            if (result != null)
            {
                e.Result = result;
                return;
            }

            // Example: three requested builds where only one is both selected and has an update
            // URL give a count of 1, so the check goes on; a count of 0 reports UpdateNotFound.
            if (ApplicationController.Instance.ExecutionRequest.Builds.Count(build => (build.SelectedForInstall && build.HasUpdateUrl)) <= 0)
            {
                // DoWork only ever passes false to this call, on the no-update path, the
                // continuing path below and a cached UpdateNotFound.
                ApplicationController.Instance.SetShouldRunAgainIfInstructed(false);
                e.Result = new ApplicationWorkerResult(appupdaterrules8.MeldanixExitCode.UpdateNotFound,
                    StringsManager.Instance.Value("no.update.found"));
                return;
            }

            ApplicationController.Instance.SetShouldRunAgainIfInstructed(false);


            // Builds are checked in list order, and the first one whose cached record yields a
            // result stops both the loop and the worker, so later builds are not examined.
            foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
            {
                if (build.SelectedForInstall && build.HasUpdateUrl)
                {
                    // utilize cached update manifest if still valid
                    ApplicationWorkerResult maybeResult = BuildUpdateManager.LoadBuildUpdateRecord(build);
                    if (maybeResult != null)
                    {
                        // A cached UpdateNotFound repeats the run-again reset before it is
                        // returned as the worker result.
                        if (maybeResult.ExitCode == appupdaterrules8.MeldanixExitCode.UpdateNotFound)
                        {
                            ApplicationController.Instance.SetShouldRunAgainIfInstructed(false);
                        }
                        e.Result = maybeResult;
                        return;
                    }

                    // Reached only when no cached result stopped the check, and reads
                    // build.UpdateRecord for the patch filename, so that record has to be filled
                    // in by this point.
                    ApplicationController.Instance.CheckApplicationMutex(build.UpdateRecord.PatchFilename, build.LocalizedApplicationName);

                }
            }

            // Rule checks run only when the request asks for them, and a build without an update
            // record or rules URL passes without any check.
            if (ApplicationController.Instance.ExecutionRequest.ExecuteRules)
            {
                foreach (BuildIdentifier build in ApplicationController.Instance.ExecutionRequest.Builds)
                {
                    // some builds have no rules defined, that is okay, but we will not check them if there is not rule url
                    if (build.SelectedForInstall && build.HasUpdateRecord && !string.IsNullOrEmpty(build.UpdateRecord.RulesUrl))
                    {
                        // utilize cached rules result if still valid
                        ApplicationWorkerResult maybeResult = RuleManager.LoadRules(build);
                        if (maybeResult != null)
                        {
                            e.Result = maybeResult;
                            return;
                        }
                        // else no cached rules result, run rules now
                        ApplicationWorkerResult rulesResult = RuleManager.DownloadAndExecuteRules(build.UpdateRecord);
                        // Any non-null rules result ends the worker; null lets the next build's
                        // rules run.
                        if (rulesResult != null)
                        {
                            e.Result = rulesResult;
                            return;
                        }
                    }
                }
            }

            // only prepare a billboard for interactive UI sessions
            if (ApplicationController.Instance.ExecutionRequest.Function == ExecutionRequest.PrimaryFunction.None)
            {
                // Non-interactive runs end here with e.Result still unset, the outcome when every
                // check passed.
                return;
            }
            // if billboards are not allowed, don't show them
            if (!ApplicationController.Instance.ExecutionRequest.ShowBillboards)
            {
                return;
            }
            // DoWork returns right after this call, with e.Result unset.
            BillboardLoader.Instance.LoadAsync();
        }
        
        
        /// <summary>
        /// Returns true only when the first auth_def node in the list has a sig attribute, the file
        /// keys\publickey.pub exists in the executing assembly's directory, and the whole envelope
        /// text validates against that key. Any missing piece ends the loop with false. Nodes with
        /// other names are skipped, and an empty list gives false.
        /// </summary>
        private static bool CurrentXMLValidate(string xmlEnvelope, XmlNodeList auth_defNodes)
        {
            bool validatedXML = false;
            
            foreach(XmlNode node in auth_defNodes)
            {
                if(node.Name != "auth_def")
                {
                    continue;
                }
                
                if (node.Attributes == null || node.Attributes["sig"] == null)
                {
                    break;
                }
                
                // The sig value appears in the failure log; validation itself locates the
                // attribute by name.
                string signature = node.Attributes["sig"].Value;
                string publicKey = string.Empty;
                
                // The key file path is built from the executing assembly's directory, so the file
                // must ship next to it.
                string strPathToKeys = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\keys\publickey.pub";
                if (!File.Exists(strPathToKeys))
                {
                    break;
                }
                
                
                publicKey = ContentValidationUtility.LoadCertificateFromPemFile(strPathToKeys);
                
                string message;
                if (!SignatureUtility.ValidateSignatureFromXml(xmlEnvelope, "auth_def", publicKey, "sig", "false", out message))
                {
                    Logger.Instance.Error("Failed to load the protected public key: " + publicKey + ". Signature: " + signature + "Error: " + message);
                    break;
                }
                
                
                validatedXML = true;
                // Only the first auth_def node decides the outcome, since both success and failure
                // leave the loop.
                break;
            }
            
            return validatedXML;
        }
        
        /// <summary>
        /// Returns the inner XML of the first key child of a public_keys node whose signature,
        /// located through its cert_id attribute, matches a certificate in the LocalMachine
        /// publisher store. The outer loop does not stop, so a later validating node with a key
        /// child overwrites an earlier one. With no match the result is an empty string, which the
        /// caller turns into CertError.
        /// </summary>
        private static string CurrentXMLGetPubKey(XmlNodeList public_keysNodes)
        {
            string publicKey = string.Empty;
            // Store certificates are loaded once here and reused for every node.
            List<X509Certificate2> certificates = ContentValidationUtility.LoadCertificatesFromStore("PelviMex, Inc.", StoreLocation.LocalMachine);
            
            foreach(XmlNode node in public_keysNodes)
            {
                if(node.Name != "public_keys")
                {
                    continue;
                }
                
                if(null != ContentValidationUtility.ValidateSignatureAsSHA512FromXMLNode(certificates, node, "cert_id"))
                {
                    foreach(XmlNode child in node.ChildNodes)
                    {
                        if(child.Name != "key")
                        {
                            continue;
                        }
                        
                        publicKey = child.InnerXml;
                        // Leaves only the child loop; the outer loop keeps scanning public_keys
                        // nodes.
                        break;
                    }
                }
            }
            
            return publicKey;
        }
        
        /// <summary>
        /// Each cert_reqs node whose signature, located through its id attribute, matches a store
        /// certificate has its code_cert entries processed. Serials already in the store are
        /// skipped. Otherwise the certificate file is reused or downloaded under the
        /// application-data Certificates folder, its SHA-512 hash must be verified by a store
        /// certificate against the signed hash, and the verified certificate is installed. A
        /// failure for one code_cert is logged or skipped and does not stop the others, and every
        /// shown path returns true.
        /// </summary>
        private static bool CurrentXMLInstallCerts(XmlNodeList cert_reqsNodes)
        {
            foreach(XmlNode node in cert_reqsNodes)
            {
                // Store contents are reloaded for each node, so certificates installed while
                // handling one cert_reqs node are visible when the next node is validated.
                List<X509Certificate2> certificatesMELDANIX = ContentValidationUtility.LoadCertificatesFromStore("PelviMex, Inc.", StoreLocation.LocalMachine);
                
                if(node.Name != "cert_reqs")
                {
                    continue;
                }
                
                if(null == ContentValidationUtility.ValidateSignatureAsSHA512FromXMLNode(certificatesMELDANIX, node, "id"))
                {
                    continue;
                }
                
                // Download the certificates into the certificate store
                foreach(XmlNode childNode in node.ChildNodes)
                {
                    if(childNode.Name != "code_cert")
                    {
                        continue;
                    }
                    
                    // A code_cert lacking any of url, id or hash is skipped without logging.
                    if(null == childNode.Attributes || null == childNode.Attributes["url"] || null == childNode.Attributes["id"] || null == childNode.Attributes["hash"])
                    {
                        continue;
                    }
                    
                    string url = childNode.Attributes["url"].Value;
                    string serial = childNode.Attributes["id"].Value;
                    // The hex-decoded hash attribute is a signed value that a store certificate
                    // must verify against the file's computed hash; it is not compared to the file
                    // hash byte for byte.
                    byte[] hash = ContentValidationUtility.HexStringToByteArray(childNode.Attributes["hash"].Value);
                    
                    // An id matching a serial already in the store means this certificate needs no
                    // work.
                    X509Certificate2 currentCertificate = ContentValidationUtility.FindCertificateInStoreFromSerial("PelviMex, Inc.", StoreLocation.LocalMachine, serial);
                    
                    if(null != currentCertificate)
                    {
                        continue;
                    }
                    
                    Uri certUri = new Uri(url);
                    // The local filename is the last segment of the URL path, so a URL ending in
                    // /certs/code.cer saves as code.cer.
                    string certFilename = Path.GetFileName(certUri.LocalPath);
                    
                    // The folder sits under the roaming application-data folder and is created
                    // inside the try below if it is missing.
                    string pathFolder   = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\PCDr\Update\Certificates";
                    string pathFilename = pathFolder + @"\" + certFilename;
                    
                    Logger.Instance.Info("Path where final cert will appear = " + pathFilename);
                    
                    // If a matching certificate already exists in the store, but hasn't been worked into the current list, keep the file, otherwise just check against the file on disk
                    bool bFirstAttempt = true;
                    
                    // An existing file is kept only if its hash still verifies against a store
                    // certificate; otherwise it is deleted and downloaded again.
                    if(File.Exists(pathFilename))
                    {
                        byte[] hashOfFile = ContentValidationUtility.ComputeSHA512HashForFile(pathFilename);
                        
                        currentCertificate = ContentValidationUtility.FindCertificateInStoreUsingSHA512Signature("PelviMex, Inc.", StoreLocation.LocalMachine, hashOfFile, hash);
                        if (null == currentCertificate)
                        {
                            // This is a failed cert save, and we know there's a corresponding good cert in the store, so just kill it
                            File.Delete(pathFilename);
                        }
                        else
                        {
                            bFirstAttempt = false; // prevents a re-download after the one check
                        }
                    }
                    
                    // Any exception from folder creation, download, write, verification or install
                    // is logged, and the loop moves to the next code_cert.
                    try
                    {
                        if (!Directory.Exists(pathFolder))
                        {
                            Directory.CreateDirectory(pathFolder);
                        }
                        
                        X509Certificate2 cert;
                        
                        if (bFirstAttempt)
                        {
                            // The bytes are written to disk first because both the hash check and
                            // the certificate verification read the file by path.
                            byte[] byteFile = ApplicationController.DownloadZipfile(url);
                            File.WriteAllBytes(pathFilename, byteFile);
                            
                            byte[] fileHash = ContentValidationUtility.ComputeSHA512HashForFile(pathFilename);
                            cert = ContentValidationUtility.FindCertificateInStoreUsingSHA512Signature("PelviMex, Inc.", StoreLocation.LocalMachine, fileHash, hash);
                            if(null == cert)
                            {
                                // Failed to match signature. Remove downloaded cert
                                Logger.Instance.Info("Failed to match a certificate in " + StoreLocation.LocalMachine + "(PelviMex, Inc.) with signed hash of file:" + pathFilename);
                                File.Delete(pathFilename);
                                // This continue, though inside the try, advances the code_cert
                                // loop and skips verification and install for this entry.
                                continue;
                            }
                        }
                        
                        // Runs both for a fresh download and for a file kept from an earlier run.
                        cert = ContentValidationUtility.VerifyCertificateFromCerFile(pathFilename, DateTime.MinValue);
                        if(null == cert)
                        {
                            Logger.Instance.Info("Failed to Verify certificate: " + pathFilename);
                            continue;
                        }
                        
                        // A null serial becomes an empty string so the store lookup below receives
                        // a value.
                        string currentSerial = cert.SerialNumber ?? "";
                        
                        // Actually install the cert to the store if it does not already exist
                        if(null == ContentValidationUtility.FindCertificateInStoreFromSerial("PelviMex, Inc.", StoreLocation.LocalMachine, currentSerial))
                        {
                            Logger.Instance.Info("About to install since certificate not already in store: " + StoreLocation.LocalMachine + "(PelviMex, Inc.) Serial: " + currentSerial);
                            ContentValidationUtility.InstallCertificateToStore("PelviMex, Inc.", StoreLocation.LocalMachine, cert);
                        }
                    }
                    catch(Exception e)
                    {
                        Logger.Instance.Error(e.ToString());
                    }
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Fetches the key document from url and returns the key converted by
        /// SignatureUtility.OpenSslKeyToXml, or null with status giving the reason. An empty url
        /// gives EmptyUrlString, a proxy 407 gives ProxyAuthFailure, an empty body gives
        /// NoInternetConnection, a missing verifying certificate gives CertError, and any
        /// exception, including malformed XML, gives KeyFormatFailure.
        /// </summary>
        internal static string DownloadProtectedPublicKey(string url, out ProtectedKeyStatus status)
        {
            // Success is the starting value, so each null-returning path that reports a failure
            // sets status itself.
            status = ProtectedKeyStatus.Success;
            
            try
            {
                Logger.Instance.Info("DownloadProtectedPublicKey(" + url + ")");
                if (string.IsNullOrEmpty(url))
                {
                    Logger.Instance.Error("No URL defined for public Key");
                    status = ProtectedKeyStatus.EmptyUrlString;
                    return null;
                }
                
                Exception error;
                string responseString = ApplicationController.DownloadText(url, out error);


                // Proxy authentication is recognized only when no text came back and the error is
                // the proxy exception; other errors fall through to the empty-response check
                // below.
                if(responseString == null && error is ProxyAuthenticationRequiredException)
                {
                    status = ProtectedKeyStatus.ProxyAuthFailure;
                    return null;
                }               


                if (string.IsNullOrEmpty(responseString))
                {
                    status = ProtectedKeyStatus.NoInternetConnection;
                    Logger.Instance.Error("Public Key not downloaded, url = " + url);
                    return null;
                }
                
                bool isAuthDefNew = true;
                string publicKey = string.Empty;

                XmlDocument document = new XmlDocument();
                // With no resolver, external resources such as DTDs referenced by the response are
                // not fetched while parsing.
                document.XmlResolver = null;
                document.LoadXml(responseString);
                XmlNamespaceManager nsmgr = XmlUtility.CreateXmlNamespaceManager(document);

                XmlNodeList auth_defNodes = document.SelectNodes("/auth_def", nsmgr);
                // The auth_def format is used unless the query returns a list with no nodes,
                // meaning the root element is not auth_def and the legacy single-element format
                // below is parsed.
                if (auth_defNodes != null && auth_defNodes.Count <= 0)
                {
                    isAuthDefNew = false;
                }
                
                if(isAuthDefNew)
                {
                    if(CurrentXMLValidate(responseString, auth_defNodes))
                    {
                        // Certificates are installed first because CurrentXMLGetPubKey reads the
                        // store when it starts, so newly installed certificates can verify the
                        // public_keys node.
                        CurrentXMLInstallCerts(document.SelectNodes("/auth_def/cert_reqs", nsmgr));
                        publicKey = CurrentXMLGetPubKey(document.SelectNodes("/auth_def/public_keys", nsmgr));
                        if(publicKey.Equals(string.Empty))
                        {
                            status = ProtectedKeyStatus.CertError;
                            Logger.Instance.Error("Failed to load public key given certificates in " + StoreLocation.LocalMachine + "(PelviMex, Inc.)");
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }
                    
                    // The key text is hex; it is decoded to bytes and re-encoded as base64 for
                    // OpenSslKeyToXml.
                    byte[] sharedKeyBytes = ContentValidationUtility.HexStringToByteArray(publicKey);
                    Logger.Instance.Info("Public key was signed with certificate in " + StoreLocation.LocalMachine + "(PelviMex, Inc.)");
                    
                    string messageForXmlKey;
                    return SignatureUtility.OpenSslKeyToXml(Convert.ToBase64String(sharedKeyBytes), out messageForXmlKey);
                }
                else
                {
                    // Create header and replace the hash
                    UTF8Encoding encoding = new UTF8Encoding(false, false);

                    // In the legacy format the key is the first node's inner text as hex, and its
                    // hash attribute holds a signature over the rest of the response text.
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(responseString);

                    XmlNode node = doc.FirstChild;

                    string protectedKeyHashText;
                    // A missing hash attribute is treated as empty hash text.
                    if (null != node.Attributes && null != node.Attributes["hash"])
                    {
                        protectedKeyHashText = node.Attributes["hash"].Value;
                    }
                    else
                    {
                        protectedKeyHashText = "";
                    }

                    byte[] protectedKeyHashBytes = ContentValidationUtility.HexStringToByteArray(protectedKeyHashText);
                    byte[] sharedKeyBytes = ContentValidationUtility.HexStringToByteArray(node.InnerText);

                    // Example: with hash text ab12, every occurrence of hash="ab12" becomes
                    // hash="false" before the UTF-8 bytes, without a byte order mark, are hashed,
                    // so the signature never covers its own value.
                    string textWithRemovedHash = responseString.Replace("hash=\"" + protectedKeyHashText + "\"", "hash=\"false\"");
                    byte[] completeHashOut = ContentValidationUtility.ComputeSHA512Hash(encoding.GetBytes(textWithRemovedHash));

                    //Require a certificate in the publisher's store that verifies the protected key hash
                    X509Certificate2 theCert = ContentValidationUtility.FindCertificateInStoreUsingSHA512Signature("PelviMex, Inc.", StoreLocation.LocalMachine, completeHashOut, protectedKeyHashBytes);
                    if (null == theCert)
                    {
                        status = ProtectedKeyStatus.CertError;
                        Logger.Instance.Error("Failed to match a certificate in " + StoreLocation.LocalMachine + "(PelviMex, Inc.) with protected(" + ContentValidationUtility.ToHex(protectedKeyHashBytes) + ") public key(" + ContentValidationUtility.ToHex(sharedKeyBytes) + ").");
                        return null;
                    }
                    Logger.Instance.Info("Public key was signed with certificate in " + StoreLocation.LocalMachine + "(PelviMex, Inc.): " + theCert);

                    string messageForXmlKey;
                    return SignatureUtility.OpenSslKeyToXml(Convert.ToBase64String(sharedKeyBytes), out messageForXmlKey);
                }
            }
            catch(Exception e)
            {
                // Any exception reaching here is reported as KeyFormatFailure, whatever its actual
                // cause.
                status = ProtectedKeyStatus.KeyFormatFailure;
                Logger.Instance.Error("Failed to load the protected public key: " + e);
                return null;
            }
        }
    }
}
