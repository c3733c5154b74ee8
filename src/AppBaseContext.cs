/*
 * Holds shared installer state in one mutable object: region, language, directories, logger,
 * parsed JSON configuration, version string and an Options value.
 */
using Serilog;


namespace OfficeAddInstaller
{
    public class AppBaseContext
    {
        public string AppRegion { get; set; }
        public string Language { get; set; }
        public string AppDir { get; set; }
        public string AppInstallPath { get; set; }
        public ILogger AppLogger { get; set; }
        public AppConfig AppConfig { get; set; }
        public string Version { get; set; }
        public Options AppOpts { get; set; }
    }
}
