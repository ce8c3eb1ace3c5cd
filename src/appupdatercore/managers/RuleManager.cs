/*
 * Loads and runs the rule packages that decide whether a build's update may be installed.
 * LoadRules fetches the signed rule master XML for an update record and adds one BuildUpdateRule
 * per Rule_Info node; DownloadAndExecuteRules then sorts those rules and processes them in turn.
 * For each rule the zip is fetched or reused from disk, hash-checked and unzipped, its DLL is
 * loaded by reflection, optionally after certificate checks, and its static IsRequirementMet
 * method is invoked. Progress is kept on the rule itself through Downloaded, Validated and
 * ExecutePassed, so finished steps are skipped on a later run. Methods return null to continue and
 * an ApplicationWorkerResult to stop.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using appupdatercore.applicationworkers;
using appupdatercore.common;
using appupdatercore.controllers;
using appupdatercore.models;
using appupdatercommon.utilities;
using appupdatercore.utility;
using appupdaterrules8;

namespace appupdatercore.managers
{
    internal class RuleManager
    {
        /// <summary>
        /// Private constructor, since every member is static.
        /// </summary>
        private RuleManager()
        {
        }

        public static ApplicationWorkerResult LoadRules(BuildIdentifier build)
        {
            // Uses the build's current update record, the first in its list, so the build must
            // have one.
            return LoadRules(build, build.UpdateRecord);
        }

        public static ApplicationWorkerResult LoadRules(
            BuildIdentifier build, BuildUpdateRecord updateRecord)
        {
            Logger.Instance.Info("Build(" + build.ID + ") rules url: " + updateRecord.RulesUrl);

            // A record without a rules URL is reported as no update found, before any download is
            // attempted.
            if (string.IsNullOrEmpty(updateRecord.RulesUrl))
            {
                return new ApplicationWorkerResult(MeldanixExitCode.UpdateNotFound);
            }

            string xml = ApplicationController.DownloadText(updateRecord.RulesUrl);

            if (string.IsNullOrEmpty(xml))
            {
                Logger.Instance.Error("Empty rule master record");
                return new ApplicationWorkerResult(
                    MeldanixExitCode.EmptyRuleMasterRecord);
            }

            // The signature is checked on the raw text before parsing, so XML that fails the check
            // never reaches the rule list.
            if (!ApplicationController.ValidateSignature(xml, "Rule_Master"))
            {
                Logger.Instance.Error("RuleManager.LoadRules failed on Rule_Master signature, xml = " + xml);
                return new ApplicationWorkerResult(MeldanixExitCode.InvalidRuleMasterRecordSignature);
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNamespaceManager nsMgr = XmlUtility.CreateXmlNamespaceManager(doc);
            XmlNodeList nodeList =
                doc.SelectNodes("/Rule_Master/rules/Rule_Info", nsMgr);

            // Success and a null node list both return null, so callers see no error in either
            // case.
            if (nodeList == null)
            {
                return null;
            }

            // Rules are appended to the update record's existing list and nothing is cleared
            // first, so each call adds another set.
            foreach (XmlNode node in nodeList)
            {
                BuildUpdateRule rule = BuildUpdateRule.CreateFromXml(build, node, nsMgr);
                updateRecord.Rules.Add(rule);
            }

            return null;
        }

        public static ApplicationWorkerResult DownloadAndExecuteRules(BuildUpdateRecord updateRecord)
        {
            // Sorting fixes the execution order; the first rule that returns a result stops the
            // loop, and later rules are not run.
            updateRecord.SortRules();
            foreach (BuildUpdateRule rule in updateRecord.Rules)
            {
                ApplicationWorkerResult result = DownloadAndExecuteRule(rule);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        public static ApplicationWorkerResult DownloadAndExecuteRule(
            BuildUpdateRule rule)
        {
            // A download failure is recorded on the rule with SetFailure before it is returned.
            ApplicationWorkerResult result = DownloadRule(rule);

            if (result != null)
            {
                rule.SetFailure(result);
                return result;
            }

            bool chokedOnRule;
            // ExecuteRule returns null both when the rule passes and when it runs but reports
            // failure through ExecutePassed and ExecuteErrorCode; only thrown errors produce a
            // result here.
            result = ExecuteRule(rule, out chokedOnRule);

            if (result == null)
            {
                return null;
            }

            // chokedOnRule stays true when the failure happened before IsRequirementMet returned,
            // such as a certificate or loading error, and those results are returned without
            // SetFailure. Failures after the call, for example while reading its output, are
            // recorded on the rule.
            if (chokedOnRule)
            {
                return result;
            }

            rule.SetFailure(result);
            return result;
        }

        private static ApplicationWorkerResult DownloadRule(BuildUpdateRule rule)
        {
            // Skips all of this once an earlier call has downloaded, verified and unzipped this
            // rule.
            if (rule.Downloaded)
            {
                return null;
            }

            bool fileExists = false;

            // First try to see if the file actually exists on disk.
            // File may have been saved by a previous run.
            if (File.Exists(rule.DownloadZipPath))
            {
                // We need to validate the has of the file, to be sure the file is not corrupted
                if (SignatureUtility.ValidateFileHash(File.ReadAllBytes(rule.DownloadZipPath), rule.Signature))
                {
                    fileExists = true;
                }
            }

            if (!fileExists)
            {
                Logger.Instance.Info("Rule download url = " + rule.Url);

                // Reached only when no cached zip passed the hash check, so a corrupt cached file
                // is overwritten by the fresh download.
                byte[] data = ApplicationController.DownloadZipfile(rule.Url);

                if (data == null)
                {
                    Logger.Instance.Error(rule.Url + " returned a null byte array");

                    return new ApplicationWorkerResult(MeldanixExitCode.RuleDownloadFailure);
                }

                try
                {
                    // Folder creation and writing share one handler, so any IO error here becomes
                    // RuleSaveFailure.
                    if (!Directory.Exists(rule.DownloadFolder))
                    {
                        Directory.CreateDirectory(rule.DownloadFolder);
                    }

                    Logger.Instance.Info("Set zip file path = " + rule.DownloadZipPath);
                    File.WriteAllBytes(rule.DownloadZipPath, data);
                }
                catch (Exception exception)
                {
                    Logger.Instance.Error(exception.ToString());
                    return new ApplicationWorkerResult(MeldanixExitCode.RuleSaveFailure);
                }

                // The hash is checked on the bytes read back from disk, so the file that is later
                // unzipped is the one that was validated.
                byte[] fileData = File.ReadAllBytes(rule.DownloadZipPath);
                if (!SignatureUtility.ValidateFileHash(fileData, rule.Signature))
                {
                    Logger.Instance.Error("Rule file failed signature validation: " + rule.DownloadZipPath + ", hash = " + rule.Signature);
                    // Logs the computed hash as lowercase hex without separators, for example
                    // bytes AB 01 become ab01, for comparison with the expected value.
                    Logger.Instance.Error("File hash = " + BitConverter.ToString(SignatureUtility.ComputeHash(fileData)).Replace("-", "").ToLowerInvariant());
                    return new ApplicationWorkerResult(MeldanixExitCode.InvalidRuleRecordSignature);
                }
            }

            Logger.Instance.Info(
                "Unzip file " + rule.DownloadZipPath + " to " + rule.DownloadFolder);
            // Runs for both a reused and a freshly downloaded zip, extracting into the zip's own
            // folder.
            FileSystemHelper.Unzip(rule.DownloadZipPath, rule.DownloadFolder);

            // Both flags are set only after a hash match and unzip, which is what lets the early
            // return above skip the whole method later.
            rule.Validated = true;
            rule.Downloaded = true;

            return null;
        }

        private static ApplicationWorkerResult ExecuteRule(
            BuildUpdateRule rule, out bool chokedOnRule)
        {
            // A rule that already passed is not loaded or run again, and chokedOnRule is false, so
            // no failure is recorded.
            if (rule.ExecutePassed)
            {
                chokedOnRule = false;
                return null;
            }

            // Failure is assumed until IsRequirementMet has returned; any exception before that
            // point leaves this true.
            chokedOnRule = true;

            try
            {
                Logger.Instance.Info("Execute rule " + rule.ClassName + " from dll " + rule.DownloadDllPath);

                // Certificate checks run only when the execution request asks for them; otherwise
                // the DLL is loaded without them.
                if (ApplicationController.Instance.ExecutionRequest.RequireRuleCertificateCheck)
                {
                    // The certificate is read first so that, after the file's own signature is
                    // verified, it can be looked up in the local machine store.
                    X509Certificate2 cert = ContentValidationUtility.LoadCertificateFromSignedFile(rule.DownloadDllPath);

                    // Any exeption on any of these calls will result in the rule dll failing to execute.
                    if (!ContentValidationUtility.VerifyCertificateOnFile(rule.DownloadDllPath))
                    {
                        throw new CryptographicException("Certificate on rule dll is not valid");
                    }

                    // Make sure the certificate is known.
                    if (!ContentValidationUtility.FindCertificateInStore("PelviMex, Inc.",
                        StoreLocation.LocalMachine, cert))
                    {
                        throw new CryptographicException("Certificate on rules dll is not in the " +
                                                         StoreLocation.LocalMachine +
                                                         "(PelviMex, Inc.) cert store.");
                    }
                }

                // Type lookup first tries the assembly name plus the class name, so assembly RuleA
                // with class DiskCheck gives RuleA.DiskCheck, and then tries the class name on its
                // own.
                Assembly assem = Assembly.LoadFrom(rule.DownloadDllPath);
                string fullName = assem.GetName().Name + "." + rule.ClassName;
                Type t = assem.GetType(fullName);

                if (t == null)
                {
                    string nonDllBasedAssem = rule.ClassName;
                    t = assem.GetType(nonDllBasedAssem);
                    if (t == null)
                    {
                        throw new Exception("Types " + fullName + " and " + nonDllBasedAssem + " were not found in assembly " +
                                            rule.DownloadDllPath);
                    }
                }

                int ruleApiVersion = GetRuleApiVersion(t);

                // GetMethod by name finds a public method. It is invoked with a null target, so it
                // must be static, and with two arguments: the input XML and an output slot.
                MethodInfo methodInfo = t.GetMethod("IsRequirementMet");
                if (methodInfo == null)
                {
                    throw new Exception("Method IsRequirementMet not found in type " + fullName + " from assembly " + rule.DownloadDllPath);
                }

                // After Invoke, reflection copies an out or ref argument back into this array,
                // which is how the rule's output XML is read from parameters[1]; a non-string
                // value gives null.
                object[] parameters = new object[2];
                parameters[0] = rule.XmlMessageIn;
                methodInfo.Invoke(null, parameters);
                rule.ExecuteXmlOut = parameters[1] as string;

                // Only rules that report an API version above the legacy one are asked for logging
                // data.
                if (ruleApiVersion > AppConstants.RULE_LEGACY_API_VERSION)
                {
                    LogRuleData(ruleApiVersion, t);
                }

                chokedOnRule = false;

                Logger.Instance.Info(
                    string.Format(
                        "Results for {0}, Class Name = {1}, Function Name = {2}, XML Msg Out = {3}",
                        rule.DownloadDllPath,
                        rule.ClassName,
                        "IsRequirementMet",
                        rule.ExecuteXmlOut));

                // The output XML decides pass or fail; a reported failure is stored on the rule,
                // not returned as a result.
                XmlData ruleResult = XmlMessage.Deserialize(rule.ExecuteXmlOut);

                rule.ExecutePassed = ruleResult.pass;
                rule.ExecuteErrorCode = (int) ruleResult.errorCode;
            }
            catch (CryptographicException ex)
            {
                Logger.Instance.Error(ex.ToString());

                Logger.Instance.Error(string.Format(
                    "Dll Path = {0}, Class Name = {1}, Function Name = {2}, XML Msg In = {3}",
                    rule.DownloadDllPath,
                    rule.ClassName,
                    "IsRequirementMet", rule.XmlMessageIn));

                // Certificate problems, including the checks above, map to RuleSigningConflict
                // with a localized message, and chokedOnRule is still true at this point.
                return new ApplicationWorkerResult(MeldanixExitCode.RuleSigningConflict, StringsManager.Instance.Value("rule.signing.conflict"));
            }
            catch (Exception exception)
            {
                // Apps already exist in the wild that will *FAIL* to install
                // the bundle if & when their rules run into the
                // rule-rev code path that throws a "System.Xml.Serialization.Compiler"
                // exception. Rather than trying to hand-fix a bunch of apps,
                // we just make all rules PASS if we get into this catch block
                // due to such exceptions.
                try
                {
                    // Only exceptions whose stack trace, or that of an inner exception, mentions
                    // the XML serialization compiler get the forced pass; everything else falls
                    // through to RuleExecutionFailure.
                    if (IsXmlSerializationCompilerException(exception))
                    {
                        Logger.Instance.Error(
                            "Forcing rule *PASS* since ExecuteRule encountered an Xml.Serialization.Compiler-based exception: " +
                            exception);

                        // FORCE rule *PASS* and prohibit the underlying reason for the
                        // exception to ever generate & cause a global install failure.
                        rule.ExecutePassed = true;
                        rule.ExecuteErrorCode = 0;
                        rule.ExecuteXmlOut = "";

                        return null;
                    }
                    
                    // Logs the input and any output already captured; ExecuteXmlOut may still be
                    // null when the exception came before the rule returned.
                    Logger.Instance.Error(
                        string.Format(
                            "Exeception while executing rule: Dll Path = {0}, Class Name = {1}, Function Name = {2}, XML Msg In = {3}, XML Msg Out = {4}",
                            rule.DownloadDllPath,
                            rule.ClassName,
                            "IsRequirementMet",
                            rule.XmlMessageIn,
                            rule.ExecuteXmlOut));

                    Logger.Instance.Error(exception.ToString());
                }
                catch (Exception except)
                {
                    // Errors while classifying or logging the exception are logged here, so the
                    // failure result below is still returned.
                    Logger.Instance.Error("Exception in ExecuteRule exception handler: " + except);
                }

                // FORCE a failure if anything unexpected happens in rules-land.
                return new ApplicationWorkerResult(MeldanixExitCode.RuleExecutionFailure);
            }

            // Reached after a normal run, with the outcome held in ExecutePassed and
            // ExecuteErrorCode.
            return null;
        }
        /// <summary>
        /// Reads an optional static GetApiVersion from the rule type. Its return value is turned to
        /// text and parsed, and it is used only when it is above the legacy version; a missing
        /// method, a null or non-numeric value, a value at or below legacy, or any exception all
        /// give the legacy version.
        /// </summary>
        private static int GetRuleApiVersion(Type type)
        {
            try
            {
                MethodInfo methodInfo = type.GetMethod("GetApiVersion");
                if (methodInfo == null)
                {
                    return AppConstants.RULE_LEGACY_API_VERSION;
                }

                object result = methodInfo.Invoke(null, null);

                int version;
                if (int.TryParse((result ?? "").ToString(), out version) && version > AppConstants.RULE_LEGACY_API_VERSION)
                {
                    return version;
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error("Attempt to GetRuleApiVersion failed: " + exception);
            }

            return AppConstants.RULE_LEGACY_API_VERSION;
        }

        /// <summary>
        /// Asks a newer rule for a log message through static GetLoggingData, whose single out
        /// argument gives the level. The level is compared in lowercase: ERROR maps to Error, Info
        /// maps to Info, and anything else, including null, maps to Debug. A null message is logged
        /// as empty text, and any failure is logged instead of thrown.
        /// </summary>
        private static void LogRuleData(int api, Type type)
        {
            try
            {
                MethodInfo methodInfo = type.GetMethod("GetLoggingData");
                if (methodInfo == null)
                {
                    Logger.Instance.Error("Rule(" + type.FullName + ")[API " + api + "] should contain GetLoggingData method, but does not.");
                    return;
                }

                object[] args = new object[1];
                args[0] = null;
                object data = methodInfo.Invoke(null, args);

                string level = (args[0] ?? "").ToString().ToLowerInvariant();
                if (data == null)
                {
                    data = "";
                }
                
                string message = "RULE(" + type.FullName + "): " + data;
                switch (level)
                {
                    case "error":
                        Logger.Instance.Error(message);
                        break;

                    case "info":
                        Logger.Instance.Info(message);
                        break;

                    default:
                        Logger.Instance.Debug(message);
                        break;
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error("Attempt to LogRuleData failed: " + exception);
            }
        }

        private static bool IsXmlSerializationCompilerException(Exception e)
        {
            // Checks the exception and up to 99 inner exceptions, 100 in total, looking for the
            // serialization compiler in each stack trace; the cap bounds the loop on very deep
            // chains.
            for (int i = 0; i < 100 && e != null; i++, e = e.InnerException)
            {
                if (e.StackTrace.Contains("System.Xml.Serialization.Compiler"))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
