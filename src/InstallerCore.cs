/*
 * Reads and rewrites the per-user Office registry entries of each add-in listed in AppConfig. Scan
 * fills AddinStatuses, DisabledAddins, IsVstoRuntimeReady and IsWpsInstalled. Repair calls Scan
 * first and uses those fresh results to decide whether to fetch the runtime setup and which
 * disabled-item values to delete, then writes every add-in's registration and trust entry.
 * DeepRepair clears earlier registrations and then runs the same Repair. State lives in these
 * properties and the shared AppBaseContext, whose AppInstallPath and Language shape the values
 * written.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace OfficeAddInstaller
{
    /// <summary>
    /// Scans and repairs the registration of the configured VSTO addins.
    /// </summary>
    public class InstallerCore
    {
        /// <summary>
        /// Root of the per-user keys used here. Add-in keys sit at host level under it, while
        /// disabled items sit under a version subkey, which FindDisabledAddins tells apart.
        /// </summary>
        private const string OfficeKeyPath = @"Software\Microsoft\Office";

        private readonly AppBaseContext _AppCtx;

        /// <summary>
        /// Addin id => its registration, found by the latest scan.
        /// </summary>
        public Dictionary<string, AddinStatus> AddinStatuses { get; private set; } = new Dictionary<string, AddinStatus>();
        public List<DisabledAddinInfo> DisabledAddins { get; private set; } = new List<DisabledAddinInfo>();
        public bool IsVstoRuntimeReady { get; private set; }
        public bool IsWpsInstalled { get; private set; }

        public InstallerCore(AppBaseContext appContext)
        {
            _AppCtx = appContext;
        }

        public void Scan()
        {
            var appConfig = _AppCtx.AppConfig;
            var statuses = new Dictionary<string, AddinStatus>();
            foreach (var kv in appConfig.Addins)
            {
                // A missing key gives null, and the null-conditional reads below then report the
                // add-in as neither installed nor auto loaded.
                using (var addinKey = Registry.CurrentUser.OpenSubKey(AddinKeyPath(kv.Value.Host, kv.Key)))
                {
                    // IsInstalled needs a non-empty Manifest. IsAutoLoaded compares the boxed
                    // registry value with the configured LoadBehavior, so a DWORD 2 against a
                    // configured 3 gives false while the add-in still counts as installed.
                    var status = new AddinStatus
                    {
                        IsInstalled = !string.IsNullOrEmpty(addinKey?.GetValue("Manifest")?.ToString()),
                        IsAutoLoaded = Equals(addinKey?.GetValue("LoadBehavior"), kv.Value.LoadBehavior),
                    };
                    statuses[kv.Key] = status;
                    _AppCtx.AppLogger.Information("[Scan] {AddinId}: installed={IsInstalled}, auto loaded={IsAutoLoaded}", kv.Key, status.IsInstalled, status.IsAutoLoaded);
                }
            }
            // The new dictionary replaces the old one only after every add-in is read, so the
            // property moves from one complete scan result to the next.
            AddinStatuses = statuses;
            DisabledAddins = FindDisabledAddins(appConfig);

            using (var runtimeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VSTO Runtime Setup\v4R"))
            {
                var runtimeVersion = runtimeKey?.GetValue("Version")?.ToString();
                // A missing key or unparsable value fails TryParse and gives not ready. Otherwise
                // the check is inclusive: with a minimum of 10.0.40219, an installed 10.0.30319 is
                // not ready and 10.0.40219 itself is.
                IsVstoRuntimeReady = Version.TryParse(runtimeVersion, out var installed) && installed >= new Version(appConfig.VstoMinVersion);
                _AppCtx.AppLogger.Information("[Scan] VSTO runtime {RuntimeVersion}, ready={IsVstoRuntimeReady}", runtimeVersion, IsVstoRuntimeReady);
            }
            using (var wpsKey = Registry.CurrentUser.OpenSubKey(@"Software\Kingsoft\Office"))
            {
                // Only the presence of this key is checked, none of its values.
                IsWpsInstalled = wpsKey != null;
                _AppCtx.AppLogger.Information("[Scan] WPS Office found={IsWpsInstalled}", IsWpsInstalled);
            }
        }

        /// <summary>
        /// Collects one entry per disabled-items value that mentions an add-in id, across every
        /// numbered Office version the user has a key for.
        /// </summary>
        private List<DisabledAddinInfo> FindDisabledAddins(AppConfig appConfig)
        {
            var disabledAddins = new List<DisabledAddinInfo>();
            using (var officeKey = Registry.CurrentUser.OpenSubKey(OfficeKeyPath))
            {
                foreach (var officeVersion in officeKey?.GetSubKeyNames() ?? new string[0])
                {
                    // Host keys such as word sit beside version keys under the Office root.
                    // Version.TryParse rejects them, and it accepts 16.0 but not a bare 16.
                    if (!Version.TryParse(officeVersion, out _))
                    {
                        continue;
                    }
                    foreach (var kv in appConfig.Addins)
                    {
                        using (var disabledKey = Registry.CurrentUser.OpenSubKey(DisabledItemsKeyPath(officeVersion, kv.Value.Host)))
                        {
                            // A version without a DisabledItems key for this host yields no names,
                            // so the loop body is skipped.
                            foreach (var valueName in disabledKey?.GetValueNames() ?? new string[0])
                            {
                                if (disabledKey.GetValue(valueName) is byte[] data
                                    && Encoding.Unicode.GetString(data).IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    disabledAddins.Add(new DisabledAddinInfo { OfficeVersion = officeVersion, Host = kv.Value.Host, ValueName = valueName, AddinName = kv.Key });
                                    _AppCtx.AppLogger.Information("[Scan] {AddinId} is disabled by Office {OfficeVersion} {Host}: {ValueName}", kv.Key, officeVersion, kv.Value.Host, valueName);
                                }
                            }
                        }
                    }
                }
            }
            return disabledAddins;
        }

        public void Repair(bool fixMessageDbReadonly)
        {
            // Scan runs first so that IsVstoRuntimeReady and DisabledAddins reflect the registry
            // as it is now, not as an earlier scan found it.
            Scan();
            var appConfig = _AppCtx.AppConfig;
            if (!IsVstoRuntimeReady)
            {
                // Errors are caught and logged inside InstallVstoRuntime, so the registration
                // below still runs when the download fails.
                InstallVstoRuntime(appConfig.DepsDownloadUrl);
            }
            foreach (var kv in appConfig.Addins)
            {
                var vstoUri = new Uri(Path.Combine(_AppCtx.AppInstallPath, kv.Value.VstoPath)).AbsoluteUri;
                // CreateSubKey opens the key or creates it, so repeated repairs overwrite the same
                // four values.
                using (var addinKey = Registry.CurrentUser.CreateSubKey(AddinKeyPath(kv.Value.Host, kv.Key)))
                {
                    addinKey.SetValue("Manifest", vstoUri + "|vstolocal");
                    // Written as a DWORD so the next Scan reads back a boxed int that equals the
                    // configured LoadBehavior.
                    addinKey.SetValue("LoadBehavior", kv.Value.LoadBehavior, RegistryValueKind.DWord);
                    addinKey.SetValue("FriendlyName", LocalText(kv.Value.FriendlyName));
                    addinKey.SetValue("Description", LocalText(kv.Value.Description));
                }
                _AppCtx.AppLogger.Information("[Repair] {AddinId} registered for {Host}: {VstoUri}", kv.Key, kv.Value.Host, vstoUri);
                TrustAddin(vstoUri, appConfig.PublicKey);
            }
            // Only values matched by the scan at the start of this call are deleted. DeleteValue
            // with false ignores a value already gone, and a missing key is skipped.
            foreach (var disabled in DisabledAddins)
            {
                using (var disabledKey = Registry.CurrentUser.OpenSubKey(DisabledItemsKeyPath(disabled.OfficeVersion, disabled.Host), true))
                {
                    disabledKey?.DeleteValue(disabled.ValueName, false);
                }
                _AppCtx.AppLogger.Information("[Repair] {AddinId} enabled again in Office {OfficeVersion} {Host}", disabled.AddinName, disabled.OfficeVersion, disabled.Host);
            }
            if (fixMessageDbReadonly)
            {
                foreach (var dbFile in Directory.GetFiles(_AppCtx.AppInstallPath, "*.db", SearchOption.AllDirectories))
                {
                    // Masking out ReadOnly keeps every other attribute the file has.
                    File.SetAttributes(dbFile, File.GetAttributes(dbFile) & ~FileAttributes.ReadOnly);
                    _AppCtx.AppLogger.Information("[Repair] {DbFile} is writable", dbFile);
                }
            }
        }

        /// <summary>
        /// The return value of UninstallPrePlugins.Do is not used. Repair(false) then registers
        /// afresh and leaves the .db attributes unchanged.
        /// </summary>
        public void DeepRepair()
        {
            _AppCtx.AppLogger.Information("[DeepRepair] removing earlier registrations");
            UninstallPrePlugins.Do(_AppCtx.AppConfig);
            Repair(false);
        }

        private void InstallVstoRuntime(string depsDownloadUrl)
        {
            try
            {
                // The setup file keeps the last segment of the URL path, so a URL ending in
                // vstor_redist.exe downloads to vstor_redist.exe in the temp folder.
                var setupFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(depsDownloadUrl).LocalPath));
                _AppCtx.AppLogger.Information("[Repair] downloading the VSTO runtime from {DepsDownloadUrl} to {SetupFile}", depsDownloadUrl, setupFile);
                using (var client = new WebClient())
                {
                    client.DownloadFile(depsDownloadUrl, setupFile);
                }
                // Process.Start returns without waiting for the setup to finish, so Repair goes on
                // to register add-ins while it runs.
                Process.Start(setupFile);
            }
            catch (Exception e)
            {
                // Any failure here, from a malformed URL to the download or the process start, is
                // logged and not rethrown.
                _AppCtx.AppLogger.Error(e, "[Repair] VSTO runtime setup failed");
            }
        }

        /// <summary>
        /// Adds a per-user inclusion entry for vstoUri with the given public key, unless one with
        /// the same Url already exists.
        /// </summary>
        private void TrustAddin(string vstoUri, string publicKey)
        {
            var inclusionPath = @"Software\Microsoft\VSTO\Security\Inclusion";
            using (var inclusionKey = Registry.CurrentUser.CreateSubKey(inclusionPath))
            {
                foreach (var subkeyName in inclusionKey.GetSubKeyNames())
                {
                    using (var subkey = inclusionKey.OpenSubKey(subkeyName))
                    {
                        // A matching existing Url returns early, so repeated repairs leave one
                        // entry per URI.
                        if (subkey?.GetValue("Url")?.ToString() == vstoUri)
                        {
                            return;
                        }
                    }
                }
                // Each new entry gets a fresh GUID as its subkey name, so it does not clash with
                // existing entries.
                using (var entryKey = inclusionKey.CreateSubKey(Guid.NewGuid().ToString()))
                {
                    entryKey.SetValue("Url", vstoUri);
                    entryKey.SetValue("PublicKey", publicKey);
                }
                _AppCtx.AppLogger.Information("[Repair] {VstoUri} added to the trusted addins", vstoUri);
            }
        }

        private static string AddinKeyPath(string host, string addinId)
        {
            // For host word and id writermtg this gives
            // Software\Microsoft\Office\word\Addins\writermtg.
            return OfficeKeyPath + "\\" + host + @"\Addins\" + addinId;
        }

        private static string DisabledItemsKeyPath(string officeVersion, string host)
        {
            // For 16.0 and word this gives
            // Software\Microsoft\Office\16.0\word\Resiliency\DisabledItems.
            return OfficeKeyPath + "\\" + officeVersion + "\\" + host + @"\Resiliency\DisabledItems";
        }

        private string LocalText(Dictionary<string, string> texts)
        {
            // Picks the text for the context's Language, and otherwise the first value of the
            // dictionary. An empty dictionary makes First throw.
            return texts.TryGetValue(_AppCtx.Language, out var text) ? text : texts.Values.First();
        }
    }
}
