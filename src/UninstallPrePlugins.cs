/*
 * Removes per-user leftovers of the add-ins listed in the configuration. Do first deletes each
 * add-in's Office Addins key. It then scans the VSTA solution keys, the VSTO solution metadata and
 * the VSTO trust inclusion keys for entries whose text contains any add-in id. Finally it deletes
 * one ClickOnce cache folder matched by the public key token. The registry helpers catch and print
 * their own exceptions, so a failure in one of them does not stop the next step.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace OfficeAddInstaller
{
    /// <summary>
    /// Uninstall pre-ver deprecated and undisposed addins.
    /// This class mainly aims at expired addin metastatus.
    /// </summary>
    public static class UninstallPrePlugins
    {
        /// <summary>
        /// Returns false only when the configuration lists no add-ins; otherwise it returns true
        /// after all steps run, because the helpers report failures only on the console.
        /// </summary>
        public static bool Do(AppConfig appConfig)
        {
            Console.WriteLine("OfficeAI addin Remove Pre-Ver Trash is running...");

            List<string> addin_id_list = new List<string>();
            foreach (var kv in appConfig.Addins)
            {
                var addin_id = kv.Key;
                var addin = kv.Value;
                addin_id_list.Add(addin_id);
                // An add-in with no host skips the Office key deletion, but its id still drives
                // the matching in the later scans.
                if (!string.IsNullOrEmpty(addin.Host))
                {
                    DeleteVSTORegistryKey(addin.Host, addin_id);
                }
            }
            if (addin_id_list.Count == 0)
            {
                Console.WriteLine("No pre-ver addin found.");
                return false;
            }
            DeleteVSTOSolutionKeys(addin_id_list);
            DeleteVSTOSolutionMetaKeys(addin_id_list);
            DeleteVSTOTrustKeys(addin_id_list);
            DeleteLocalAppDataApps(appConfig.PublicKeyToken);
            Console.WriteLine("OfficeAI addin Remove Pre-Ver Trash is finished.");
            return true;
        }

        private static void DeleteLocalAppDataApps(string publicKeyToken)
        {
            //ref:https://learn.microsoft.com/en-us/visualstudio/tools/clickoncefiledeployment-isv?view=vs-2019
            //ref:https://learn.microsoft.com/en-us/visualstudio/tools/data-in-clickonce-applications?view=vs-2022
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var clickonceAppsDir = localAppData + "\\Apps\\2.0";
            if (!System.IO.Directory.Exists(clickonceAppsDir))
            {
                return;
            }

            // AllDirectories enumerates every nested folder of the ClickOnce store, so when
            // several folders match, only the first one found is acted on.
            var candidates = System.IO.Directory.GetDirectories(clickonceAppsDir, "*", System.IO.SearchOption.AllDirectories);
            foreach (var folder in candidates)
            {
                // Folders ending in \Data are skipped, so a match can only come from a folder not
                // named Data.
                if (folder.EndsWith("\\Data"))
                {
                    continue;
                }

                //filter with public token
                if (folder.Contains("vsto_" + publicKeyToken))
                {
                    // The parent of the matched folder is deleted recursively; a match at A\B\C
                    // removes A\B and everything in it. Errors are ignored, and the loop stops
                    // after this first match.
                    var target = System.IO.Path.GetDirectoryName(folder);
                    try
                    {
                        System.IO.Directory.Delete(target, true);
                    }
                    catch (Exception)
                    {
                    }
                    break;
                }
            }
        }

        private static void DeleteVSTOTrustKeys(List<string> AddinIdList)
        {
            try
            {
                //exception check
                if (!(AddinIdList?.Count > 0))
                {
                    return;
                }
                //get base key
                var baseKey = @"Software\Microsoft\VSTO\Security\Inclusion";
                // OpenSubKey returns null when the key is absent, so a missing Inclusion key ends
                // the method quietly.
                var subkey_names = Registry.CurrentUser.OpenSubKey(baseKey)?.GetSubKeyNames();
                if (subkey_names == null)
                {
                    return;
                }
                //traverse
                foreach (var subkeyName in subkey_names)
                {
                    var subkey = baseKey + "\\" + subkeyName;
                    var url = Registry.CurrentUser.OpenSubKey(subkey)?.GetValue("Url", "")?.ToString();
                    foreach (var addin_id in AddinIdList)
                    {
                        // Matching is a case-sensitive substring test, so an id such as pptmtg
                        // also matches a Url containing pptmtg2; the break stops a second delete
                        // of the same key.
                        if (url.Contains(addin_id))
                        {
                            Registry.CurrentUser.DeleteSubKeyTree(subkey);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private static void DeleteVSTOSolutionKeys(List<string> AddinIdList)
        {
            try
            {
                //exception check
                if (!(AddinIdList?.Count > 0))
                {
                    return;
                }
                //get base key
                var baseKey = @"Software\Microsoft\VSTA\Solutions";
                var subkey_names = Registry.CurrentUser.OpenSubKey(baseKey)?.GetSubKeyNames();
                if (subkey_names == null)
                {
                    return;
                }
                //traverse
                foreach (var subkeyName in subkey_names)
                {
                    var subkey = baseKey + "\\" + subkeyName;
                    var applicationId = Registry.CurrentUser.OpenSubKey(subkey)?.GetValue("ApplicationID", "")?.ToString();
                    foreach (var addin_id in AddinIdList)
                    {
                        // The same substring rule is applied to the ApplicationID value; an absent
                        // value is read as the supplied default.
                        if (applicationId.Contains(addin_id))
                        {
                            Registry.CurrentUser.DeleteSubKeyTree(subkey);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private static void DeleteVSTOSolutionMetaKeys(List<string> AddinIdList)
        {
            try
            {
                //get base key
                var baseKey = @"SOFTWARE\Microsoft\VSTO\SolutionMetadata";
                // The key is opened writable because values are deleted from it directly; the
                // using block closes it.
                using (var regKey = Registry.CurrentUser.OpenSubKey(baseKey, true))
                {
                    if (regKey == null) { return; }
                    //traverse
                    foreach (var valueName in regKey.GetValueNames())
                    {
                        var value = regKey.GetValue(valueName, "")?.ToString();
                        foreach (var addin_id in AddinIdList)
                        {
                            // Here the value name is matched, not its data. The data names a
                            // subkey under SolutionMetadata, so a value containing writermtg with
                            // data X removes both the value and SolutionMetadata\X.
                            if (valueName.Contains(addin_id))
                            {
                                regKey.DeleteValue(valueName);
                                Registry.CurrentUser.DeleteSubKeyTree(baseKey + "\\" + value);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private static void DeleteVSTORegistryKey(string AppName, string KeyName)
        {
            try
            {
                if (string.IsNullOrEmpty(AppName) || string.IsNullOrEmpty(KeyName))
                {
                    return;
                }
                // Host word and id writermtg give Software\Microsoft\Office\word\Addins\writermtg
                // under the current user.
                var addinBasePath = @"Software\Microsoft\Office\" + AppName + @"\Addins\";
                var addinPath = addinBasePath + KeyName;
                var addinRegKey = Registry.CurrentUser.OpenSubKey(addinPath, true);
                if (addinRegKey != null)
                {
                    // DeleteSubKey removes only a key without child keys; a key with children
                    // throws, and the catch prints a generic message naming the host.
                    Registry.CurrentUser.DeleteSubKey(addinPath);
                    addinRegKey.Close();
                }
            }
            catch (Exception)
            {
                Console.WriteLine(AppName + " VSTO addin delete has exception.");
            }
        }
    }
}
