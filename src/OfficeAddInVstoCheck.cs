namespace OfficeAddInstaller
{
    /// <summary>
    /// Two independent flags, from which IsEnabled is derived.
    /// </summary>
    public class AddinStatus
    {
        public bool IsInstalled { get; set; }
        public bool IsAutoLoaded { get; set; }
        /// <summary>
        /// Enabled needs both flags, so an add-in that is installed but not auto-loaded counts as
        /// not enabled.
        /// </summary>
        public bool IsEnabled => IsInstalled && IsAutoLoaded;
    }

    public class DisabledAddinInfo
    {
        /// <summary>
        /// eg. 15.0
        /// </summary>
        public string OfficeVersion { get; set; }
        /// <summary>
        /// eg. powerpoint
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// eg. PowerPoint_350411912E5D740D1B4A68426C2EEADD
        /// </summary>
        public string ValueName { get; set; }
        /// <summary>
        /// eg. officeaipp
        /// </summary>
        public string AddinName { get; set; }
    }
}
