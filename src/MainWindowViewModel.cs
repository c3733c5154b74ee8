using System.Threading.Tasks;

namespace OfficeAddInstaller
{
    public class MainWindowViewModel
    {
        private readonly InstallerCore _InstallerCore;

        /// <summary>
        /// True when the latest scan or repair found WPS Office.
        /// </summary>
        public bool ShowWpsGuide { get; private set; }

        public MainWindowViewModel(InstallerCore installerCore)
        {
            _InstallerCore = installerCore;
        }

        public async Task StartScanAsync()
        {
            await Task.Run(() => _InstallerCore.Scan());
            ShowWpsGuide = _InstallerCore.IsWpsInstalled;
        }

        public async Task StartRepairAsync(bool fixMessageDbReadonly)
        {
            await Task.Run(() => _InstallerCore.Repair(fixMessageDbReadonly));
            ShowWpsGuide = _InstallerCore.IsWpsInstalled;
        }

        public Task StartDeepRepairAsync()
        {
            return Task.Run(() => _InstallerCore.DeepRepair());
        }
    }
}
