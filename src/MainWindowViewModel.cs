/*
 * Gives the window awaitable wrappers that run InstallerCore's scan, repair and deep repair on the
 * thread pool through Task.Run, keeping the calling thread free. ShowWpsGuide reads the core's
 * flag live, so it reflects a scan or repair only once that task has been awaited.
 */
using System.Threading.Tasks;

namespace OfficeAddInstaller
{
    public class MainWindowViewModel
    {
        private readonly InstallerCore _InstallerCore;

        /// <summary>
        /// True when the latest scan or repair found WPS Office.
        /// </summary>
        public bool ShowWpsGuide => _InstallerCore.IsWpsInstalled;

        public MainWindowViewModel(InstallerCore installerCore)
        {
            _InstallerCore = installerCore;
        }

        public Task StartScanAsync()
        {
            return Task.Run(() => _InstallerCore.Scan());
        }

        public Task StartRepairAsync(bool fixMessageDbReadonly)
        {
            return Task.Run(() => _InstallerCore.Repair(fixMessageDbReadonly));
        }

        public Task StartDeepRepairAsync()
        {
            return Task.Run(() => _InstallerCore.DeepRepair());
        }
    }
}
