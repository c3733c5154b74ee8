using CommandLine;

namespace OfficeAddInstaller
{
    /// <summary>
    /// Command-line options of the installer, see AppBaseContext.AppOpts.
    /// </summary>
    public class Options
    {
        /// <summary>
        /// Stays false when absent or when parsing the arguments fails.
        /// </summary>
        [Option("fix-message-db-readonly", Required = false, HelpText = "Offer to clear the read-only attribute of the add-in's message database on repair.")]
        public bool FixMessageDbReadonly { get; set; }
    }
}
