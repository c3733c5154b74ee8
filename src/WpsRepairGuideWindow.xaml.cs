/*
 * Fills the guide window's title, step headings, step texts and close button from localized
 * resources; the close button only closes the window.
 */
using System.Windows;

namespace OfficeAddInstaller
{
    /// <summary>
    /// WPS 修复教程窗口
    /// </summary>
    public partial class WpsRepairGuideWindow : Window
    {
        public WpsRepairGuideWindow()
        {
            // Must run first, because the named elements are created here and are null before this
            // call.
            InitializeComponent();
            Title = Properties.Resources.WpsGuideTitle;
            Step1Title.Text = Properties.Resources.WpsGuideStep1Title;
            Step1Content.Text = Properties.Resources.WpsGuideStep1Content;
            Step2Title.Text = Properties.Resources.WpsGuideStep2Title;
            Step2Content.Text = Properties.Resources.WpsGuideStep2Content;
            CloseBtn.Content = Properties.Resources.WpsGuideCloseBtn;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
