/*
 * Starts the installer: it sets up a file log in the temp folder, parses the command line, and
 * reads setting.ini and appconfig.json from the executable's folder into one AppBaseContext. It
 * then builds InstallerCore and shows the main window with that same context.
 */
using CommandLine;
using Serilog;
using System.IO;
using System.Reflection;
using System.Windows;

namespace OfficeAddInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public string LogFilePath { get; private set; }

        public InstallerCore InstallerCore { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Log into the user's temp folder.
            LogFilePath = Path.Combine(Path.GetTempPath(), "OfficeAddInstaller.log");
            // The same logger goes into the context and also becomes Serilog's global Log.Logger,
            // so both routes write to this one file.
            var logger = new LoggerConfiguration().WriteTo.File(LogFilePath).CreateLogger();
            Log.Logger = logger;

            // Arguments that fail to parse fall back to a default Options, so startup goes on with
            // every flag off.
            var opts = Parser.Default.ParseArguments<Options>(e.Args).MapResult(parsed => parsed, errors => new Options());

            // Settings and config beside the exe.
            var assembly = Assembly.GetExecutingAssembly();
            var appDir = Path.GetDirectoryName(assembly.Location);
            var settings = new IniOperation(Path.Combine(appDir, "setting.ini"), logger);
            // Missing ini keys take the defaults given: an empty region, language "en", and the
            // executable's own folder as install path. A missing appconfig.json makes
            // File.ReadAllText throw here.
            var appContext = new AppBaseContext
            {
                AppDir = appDir,
                Version = assembly.GetName().Version.ToString(),
                AppLogger = logger,
                AppConfig = AppConfig.FromJson(File.ReadAllText(Path.Combine(appDir, "appconfig.json"))),
                AppOpts = opts,
                AppRegion = settings.ReadIni("app", "region", ""),
                Language = settings.ReadIni("app", "language", "en"),
                AppInstallPath = settings.ReadIni("app", "install_path", appDir),
            };
            logger.Information("OfficeAddInstaller {Version} started in {AppDir}, install path {InstallPath}", appContext.Version, appDir, appContext.AppInstallPath);

            InstallerCore = new InstallerCore(appContext);
            new MainWindow(appContext).Show();
        }
    }
}
