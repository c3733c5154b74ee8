/*
 * Drives InstallerCore through MainWindowViewModel against the registry. Each test starts from the
 * keys wiped by RemoveRegistryState and from a context filled as App.OnStartup does, with the
 * runtime version set to the minimum. It seeds the entries it needs, awaits a scan or repair, and
 * then reads back registry values, files and the core's properties. Dispose wipes the keys again
 * and releases the logger.
 */
using Microsoft.Win32;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace OfficeAddInstaller.Tests
{
    /// <summary>
    /// Scan, repair and deep repair through MainWindowViewModel and InstallerCore, on the
    /// registry (Mono's file-based emulation on Linux) that each test makes and removes.
    /// </summary>
    public class InstallerCoreTests : IDisposable
    {
        /// <summary>
        /// Same path AddinKeyPath builds for host word and id writermtg. The Excel and
        /// disabled-items constants below follow the same two builders.
        /// </summary>
        private const string WordAddinKey = @"Software\Microsoft\Office\word\Addins\writermtg";
        private const string ExcelAddinKey = @"Software\Microsoft\Office\excel\Addins\addinmtg";
        private const string DisabledItemsKey = @"Software\Microsoft\Office\16.0\word\Resiliency\DisabledItems";
        private const string InclusionKey = @"Software\Microsoft\VSTO\Security\Inclusion";
        private const string RuntimeKey = @"SOFTWARE\Microsoft\VSTO Runtime Setup\v4R";

        private readonly AppBaseContext _AppCtx;
        private readonly InstallerCore _InstallerCore;
        private readonly MainWindowViewModel _viewModel;

        public InstallerCoreTests()
        {
            // Wiping before each test, as well as after it, keeps keys left by an earlier run that
            // stopped early from affecting this one.
            RemoveRegistryState();
            // Fill the context as App.OnStartup does.
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var logger = new LoggerConfiguration().WriteTo.File(Path.Combine(Path.GetTempPath(), "OfficeAddInstaller.Tests.log")).CreateLogger();
            var settings = new IniOperation(Path.Combine(appDir, "setting.ini"), logger);
            _AppCtx = new AppBaseContext
            {
                AppDir = appDir,
                AppLogger = logger,
                AppConfig = AppConfig.FromJson(File.ReadAllText(Path.Combine(appDir, "appconfig.json"))),
                AppOpts = new Options(),
                AppRegion = settings.ReadIni("app", "region", ""),
                Language = settings.ReadIni("app", "language", "en"),
                AppInstallPath = settings.ReadIni("app", "install_path", appDir),
            };
            _InstallerCore = new InstallerCore(_AppCtx);
            _viewModel = new MainWindowViewModel(_InstallerCore);
            // Setting the runtime exactly to the minimum makes IsVstoRuntimeReady true, since the
            // check is inclusive, so Repair skips the download unless a test lowers it.
            SetRuntimeVersion(_AppCtx.AppConfig.VstoMinVersion);
        }

        /// <summary>
        /// Wipes the registry again and disposes the Serilog logger, which releases the log file
        /// opened in the constructor.
        /// </summary>
        public void Dispose()
        {
            RemoveRegistryState();
            ((IDisposable)_AppCtx.AppLogger).Dispose();
        }

        private static void RemoveRegistryState()
        {
            // DeleteSubKeyTree with false ignores keys that do not exist, so wiping an already
            // clean registry does not throw.
            foreach (var key in new[] { @"Software\Microsoft\Office", @"Software\Microsoft\VSTO", @"Software\Microsoft\VSTA", @"Software\Kingsoft" })
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\VSTO Runtime Setup", false);
        }

        private static void SetRuntimeVersion(string version)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RuntimeKey))
            {
                key.SetValue("Version", version);
            }
        }

        private static void SetDisabledItem(string valueName, string text)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(DisabledItemsKey))
            {
                // Stored as UTF-16 binary, the form FindDisabledAddins decodes before searching
                // for an add-in id.
                key.SetValue(valueName, Encoding.Unicode.GetBytes(text), RegistryValueKind.Binary);
            }
        }

        private string VstoUri(string vstoPath)
        {
            // Builds the URI Repair writes. It matches only while AppInstallPath equals AppDir,
            // which the ini default gives when install_path is not set.
            return new Uri(Path.Combine(_AppCtx.AppDir, vstoPath)).AbsoluteUri;
        }

        private static int InclusionCount(string url)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(InclusionKey))
            {
                // Counts inclusion entries whose Url equals url, showing that TrustAddin adds one
                // entry and no duplicates.
                return key.GetSubKeyNames().Count(name => key.OpenSubKey(name).GetValue("Url").ToString() == url);
            }
        }

        [Fact]
        public async Task ScanFindsRegistrationAndDisabledItems()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(WordAddinKey))
            {
                key.SetValue("Manifest", VstoUri("writermtg.vsto") + "|vstolocal");
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
            // Word_1 contains writermtg only when case is ignored, and Word_2 contains no add-in
            // id, so exactly one disabled entry is expected.
            SetDisabledItem("Word_1", "file:///C:/OfficeAI/WriterMTG.vsto|vstolocal");
            SetDisabledItem("Word_2", "file:///C:/Other/other.vsto|vstolocal");

            await _viewModel.StartScanAsync();

            Assert.True(_InstallerCore.AddinStatuses["writermtg"].IsEnabled);
            // No key was created for the Excel add-in, so the scan reports it as neither installed
            // nor auto loaded.
            Assert.False(_InstallerCore.AddinStatuses["addinmtg"].IsInstalled);
            Assert.False(_InstallerCore.AddinStatuses["addinmtg"].IsAutoLoaded);
            var disabled = Assert.Single(_InstallerCore.DisabledAddins);
            Assert.Equal(("16.0", "word", "Word_1", "writermtg"), (disabled.OfficeVersion, disabled.Host, disabled.ValueName, disabled.AddinName));

            // Office stopped loading it.
            using (var key = Registry.CurrentUser.OpenSubKey(WordAddinKey, true))
            {
                // With LoadBehavior 2 against the configured 3, the Manifest still counts as
                // installed, but auto loading no longer matches.
                key.SetValue("LoadBehavior", 2, RegistryValueKind.DWord);
            }
            await _viewModel.StartScanAsync();
            Assert.True(_InstallerCore.AddinStatuses["writermtg"].IsInstalled);
            Assert.False(_InstallerCore.AddinStatuses["writermtg"].IsAutoLoaded);
        }

        [Fact]
        public async Task RepairRegistersTrustsAndEnablesTheAddins()
        {
            // The raw id is enough for a match, because the scan searches the decoded text for the
            // id.
            SetDisabledItem("Word_1", "writermtg");
            var dbFile = Path.Combine(_AppCtx.AppInstallPath, "message.db");
            File.WriteAllText(dbFile, "");
            File.SetAttributes(dbFile, FileAttributes.ReadOnly);
            try
            {
                // The first repair, with false, leaves the read-only flag in place, and the
                // second, with true, clears it.
                await _viewModel.StartRepairAsync(false);
                Assert.True(File.GetAttributes(dbFile).HasFlag(FileAttributes.ReadOnly));
                await _viewModel.StartRepairAsync(true);
                Assert.False(File.GetAttributes(dbFile).HasFlag(FileAttributes.ReadOnly));
            }
            finally
            {
                File.Delete(dbFile);
            }

            using (var key = Registry.CurrentUser.OpenSubKey(WordAddinKey))
            {
                Assert.Equal(VstoUri("writermtg.vsto") + "|vstolocal", key.GetValue("Manifest"));
                Assert.Equal(3, key.GetValue("LoadBehavior"));
                Assert.Equal("AutoCatalog for Word", key.GetValue("FriendlyName"));
                Assert.Equal("AutoCatalogVSTO for Word", key.GetValue("Description"));
            }
            // The disabled value matched by the scan inside Repair is deleted, while the key
            // itself stays.
            Assert.Empty(Registry.CurrentUser.OpenSubKey(DisabledItemsKey).GetValueNames());
            // Two repairs ran, yet each URI has a single trust entry, because TrustAddin returns
            // early on a matching Url.
            Assert.Equal(1, InclusionCount(VstoUri("writermtg.vsto")));
            Assert.Equal(1, InclusionCount(VstoUri("addinmtg.vsto")));

            await _viewModel.StartScanAsync();
            Assert.All(_InstallerCore.AddinStatuses.Values, status => Assert.True(status.IsEnabled));
        }

        [Fact]
        public async Task RepairNamesTheAddinInTheLanguageOrElseInTheFirstText()
        {
            // LocalText reads Language at repair time, so changing it between repairs changes the
            // FriendlyName written.
            _AppCtx.Language = "zh";
            await _viewModel.StartRepairAsync(false);
            Assert.Equal("Excel 自动目录", Registry.CurrentUser.OpenSubKey(ExcelAddinKey).GetValue("FriendlyName"));

            // fr has no text in the config, so the first text, the English name, is written.
            _AppCtx.Language = "fr";
            await _viewModel.StartRepairAsync(false);
            Assert.Equal("AutoCatalog for Excel", Registry.CurrentUser.OpenSubKey(ExcelAddinKey).GetValue("FriendlyName"));
        }

        [Fact]
        public async Task DeepRepairRemovesEarlierEntriesAndRegistersAgain()
        {
            // Seeds earlier registrations of three kinds: a VSTA solution naming the manifest, a
            // SolutionMetadata value pointing at a metadata subkey, and an inclusion entry for an
            // old URL.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\VSTA\Solutions\old"))
            {
                key.SetValue("ApplicationID", "writermtg.vsto");
            }
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\VSTO\SolutionMetadata"))
            {
                key.SetValue("file:///C:/old/writermtg.vsto", "{old-metadata}");
            }
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\VSTO\SolutionMetadata\{old-metadata}").Close();
            using (var key = Registry.CurrentUser.CreateSubKey(InclusionKey + @"\old"))
            {
                key.SetValue("Url", "file:///C:/old/writermtg.vsto");
            }

            await _viewModel.StartDeepRepairAsync();

            // UninstallPrePlugins.Do, called by DeepRepair, must have removed the solution key,
            // the metadata value and the subkey that value named.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\VSTA\Solutions\old"));
            Assert.Empty(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\VSTO\SolutionMetadata").GetValueNames());
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\VSTO\SolutionMetadata\{old-metadata}"));
            await _viewModel.StartScanAsync();
            Assert.All(_InstallerCore.AddinStatuses.Values, status => Assert.True(status.IsEnabled));
            // The old inclusion entry is gone, and the current URI has one entry from the Repair
            // that follows.
            Assert.Equal(0, InclusionCount("file:///C:/old/writermtg.vsto"));
            Assert.Equal(1, InclusionCount(VstoUri("writermtg.vsto")));
        }

        [Fact]
        public async Task RepairDownloadsTheRuntimeOnlyWhenItIsOlderThanNeeded()
        {
            var sourceDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var sourceFile = Path.Combine(sourceDir, "vstor_redist_test.txt");
            var downloadedFile = Path.Combine(Path.GetTempPath(), "vstor_redist_test.txt");
            Directory.CreateDirectory(sourceDir);
            File.WriteAllText(sourceFile, "runtime setup");
            File.Delete(downloadedFile);
            // A file URI lets WebClient copy a local file, so no network is needed. The copy lands
            // in the temp folder under the same file name.
            _AppCtx.AppConfig.DepsDownloadUrl = new Uri(sourceFile).AbsoluteUri;
            try
            {
                // The runtime is at the minimum, so nothing is downloaded.
                await _viewModel.StartRepairAsync(false);
                Assert.False(File.Exists(downloadedFile));

                // 10.0.30319 is below 10.0.40219, so the next repair downloads.
                SetRuntimeVersion("10.0.30319");
                await _viewModel.StartRepairAsync(false);
                Assert.Equal("runtime setup", File.ReadAllText(downloadedFile));

                // A failed download is logged and the repair goes on.
                _AppCtx.AppConfig.DepsDownloadUrl = new Uri(Path.Combine(sourceDir, "missing.txt")).AbsoluteUri;
                // Deleting the Word key and then seeing it recreated shows that registration still
                // ran after InstallVstoRuntime caught the failed download.
                Registry.CurrentUser.DeleteSubKeyTree(WordAddinKey);
                await _viewModel.StartRepairAsync(false);
                Assert.NotNull(Registry.CurrentUser.OpenSubKey(WordAddinKey));
            }
            finally
            {
                Directory.Delete(sourceDir, true);
                File.Delete(downloadedFile);
            }
        }

        [Fact]
        public async Task ShowWpsGuideFollowsTheKingsoftKey()
        {
            // No key exists yet, so the first scan sets the flag to false.
            await _viewModel.StartScanAsync();
            Assert.False(_viewModel.ShowWpsGuide);

            Registry.CurrentUser.CreateSubKey(@"Software\Kingsoft\Office").Close();
            // Repair scans first, so it refreshes the flag after the key is created.
            await _viewModel.StartRepairAsync(false);
            Assert.True(_viewModel.ShowWpsGuide);
        }

        [Fact]
        public void UninstallWithNoAddinsReturnsFalse()
        {
            // An empty addins object gives a config with no add-ins, the case in which Do is
            // expected to return false.
            var appConfig = AppConfig.FromJson("{\"addins\": {}}");

            Assert.False(UninstallPrePlugins.Do(appConfig));
        }
    }
}
