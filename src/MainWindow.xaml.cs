/*
 * Hosts the main repair window: the constructor binds a view model built from the application's
 * installer core, and the button handlers start its scan, repair and deep-repair tasks. After the
 * first scan and after each repair, the view model's ShowWpsGuide flag decides whether the user is
 * offered the guide window. Other handlers start external programs, open the log file or links
 * through Process.Start, and toggle the contact popup. The _FixedMessageDbReadonly field keeps its
 * value across repair clicks, so the read-only question is not asked again once the user has
 * answered Yes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace OfficeAddInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Supplies the version shown in the title and the options that RepairBtn_Click reads.
        /// </summary>
        private readonly AppBaseContext _AppCtx;
        private AppConfig _AppConfig;
        private MainWindowViewModel _viewModel;

        private CancellationTokenSource ExitAppCtx = new CancellationTokenSource();

        /// <summary>
        /// Becomes true once the user accepts the read-only fix, and is never reset, so later
        /// repair clicks skip the prompt and pass false to the view model.
        /// </summary>
        private bool _FixedMessageDbReadonly;

        public MainWindow(AppBaseContext appContext)
        {
            _AppCtx = appContext;
            this.InitializeComponent();

            // update local var.
            this._AppConfig = appContext.AppConfig;

            // Setup vm
            App curApp = (App)App.Current;
            _viewModel = new MainWindowViewModel(curApp.InstallerCore);
            // The XAML bindings resolve against this view model, so it must be assigned before the
            // window is shown.
            this.DataContext = _viewModel;

            // Append version
            this.Title = Properties.Resources.RepairMainTitle + " " + _AppCtx.Version;
        }

        /// <summary>
        /// Runs the first scan when the window loads; the guide flag is read only after that scan
        /// has completed.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.StartScanAsync();

            // Show WPS repair guide if needed
            ShowWpsGuideIfNeeded();
        }

        private async void RepairBtn_Click(object sender, RoutedEventArgs e)
        {
            // True only when the option is enabled, the fix was not accepted earlier, and the user
            // answers Yes: with the option on, the first click plus Yes passes true, and a second
            // click skips the prompt and passes false.
            bool fixMessageDbReadonly = false;
            if (this._AppCtx.AppOpts.FixMessageDbReadonly && !_FixedMessageDbReadonly)
            {
                var msgResult = MessageBox.Show(Properties.Resources.FixMessageDbReadonlyMessage, Properties.Resources.RepairMainTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (msgResult == MessageBoxResult.Yes)
                {
                    fixMessageDbReadonly = true;
                    _FixedMessageDbReadonly = true;
                }
            }

            await _viewModel.StartRepairAsync(fixMessageDbReadonly);

            // Show WPS repair guide if needed
            ShowWpsGuideIfNeeded();
        }

        private void ShowWpsGuideIfNeeded()
        {
            Serilog.Log.Information("[WpsGuide] ShowWpsGuideIfNeeded called, ShowWpsGuide={ShowWpsGuide}", _viewModel.ShowWpsGuide);

            if (!_viewModel.ShowWpsGuide)
            {
                return;
            }

            // Errors while showing either dialog are logged and not rethrown, so they do not
            // escape the async click handlers that call this method.
            try
            {
                var result = MessageBox.Show(
                    Properties.Resources.WpsGuideAskText,
                    Properties.Resources.RepairMainTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                Serilog.Log.Information("[WpsGuide] User answered: {Result}", result);

                if (result == MessageBoxResult.Yes)
                {
                    Serilog.Log.Information("[WpsGuide] Creating WpsRepairGuideWindow...");

                    // 打开教程窗口
                    var guideWindow = new WpsRepairGuideWindow();
                    // Ties the dialog to this window; ShowDialog then blocks here until the guide
                    // window is closed.
                    guideWindow.Owner = this;

                    Serilog.Log.Information("[WpsGuide] Showing WpsRepairGuideWindow...");
                    guideWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[WpsGuide] Error showing WPS guide window");
            }
        }

        private async void ReScanBtn_Click(object sender, RoutedEventArgs e)
        {
            await _viewModel.StartScanAsync();
        }

        private void ViewResultBtn_Click(object sender, RoutedEventArgs e)
        {
            // Get button that opened context menu.
            Button? viewResultBtn = sender as Button;
            if(viewResultBtn != null)
            {
                // A left click does not open a ContextMenu by itself, so the menu is anchored to
                // the button and opened in code; the ContextMenu is assumed to exist.
                viewResultBtn.ContextMenu!.PlacementTarget = viewResultBtn;
                viewResultBtn.ContextMenu.IsOpen = true;
            }
        }

        private void RunWordBtn_Click(object sender, RoutedEventArgs e)
        {
            // Tries each name in order, and the first Process.Start that does not throw ends the
            // handler; failures are only logged, and nothing is shown when every name fails.
            IList<string> wordExecutables = new List<string> { "WPS.exe", "WINWORD.EXE" };
            foreach (var executable in wordExecutables)
            {
                try
                {
                    Process.Start(executable);
                    return;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex.Message);
                }
            }
        }

        private void RunExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same fallback as the Word handler, but with the names in the opposite order.
            IList<string> excelExecutables = new List<string> { "Excel.exe", "WPS.exe" };
            foreach (var executable in excelExecutables)
            {
                try
                {
                    Process.Start(executable);
                    return;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex.Message);
                }
            }
        }

        private void CloseContactPanel_Click(object sender, RoutedEventArgs e)
        {
            AboutPopup.IsOpen = false;
        }

        private void NavigateUri_Click(object sender, RoutedEventArgs e)
        {
            var hl = sender as Hyperlink;
            if (hl != null)
            {
                // UseShellExecute hands the URI to the system's default handler rather than
                // starting it as an executable.
                Process.Start(new ProcessStartInfo(hl.NavigateUri.ToString()) { UseShellExecute = true });
            }
        }

        private void ShowContactPanelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Leaves an open popup in its current state, so the panel reset below only happens
            // when the popup opens.
            if (AboutPopup.IsOpen)
            {
                return;
            }

            ContactInternationalPanel.Visibility = Visibility.Collapsed;
            ContactWXImg.Visibility = Visibility.Visible;
            AboutPopup.IsOpen = true;
        }

        private void ViewLogBtn_Click(object sender, RoutedEventArgs args)
        {
            App curApp = (App)App.Current;

            Process.Start(curApp.LogFilePath);
        }

        private async void DeepRepairBtn_Click(object sender, RoutedEventArgs e)
        {
            var dialogResult = MessageBox.Show(Properties.Resources.DeepRepairAskTip,
                Properties.Resources.RepairMainTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if(dialogResult == MessageBoxResult.Yes)
            {
                // Rescans after the deep repair so the results shown reflect its changes; nothing
                // runs if the user answers No.
                await _viewModel.StartDeepRepairAsync();
                await _viewModel.StartScanAsync();
            }
        }
    }
}
