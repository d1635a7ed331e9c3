/*
 * Shows one library's name, author and license as two links. The five properties must be set
 * before the control loads, because Loaded copies them into the XAML elements once. Clicking
 * either link opens its address outside the app.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace ConnectivitySender
{
    /// <summary>
    /// LegalNoticeListItem.xaml の相互作用ロジック
    /// </summary>
    public partial class LegalNoticeListItem
    {
        public string LibName { get; set; }

        public string LibAuther { get; set; }

        public string LibUrl { get; set; }

        public string LicenseName { get; set; }

        public string LicenseUrl { get; set; }

        public LegalNoticeListItem()
        {
            InitializeComponent();
        }

        private void UpdateContent()
        {
            // LibUrl and LicenseUrl must be absolute URLs, since the Uri constructor throws on
            // null or relative strings.
            LibLink.NavigateUri = new System.Uri(LibUrl);
            LibNameText.Text = LibName;
            AutherText.Text = LibAuther;
            LicenseLink.NavigateUri = new System.Uri(LicenseUrl);
            LicenseText.Text = LicenseName;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops the Hyperlink from also trying to navigate.
            e.Handled = true;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateContent();
        }
    }
}
