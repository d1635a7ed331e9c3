using System;
using System.Windows;
using System.Windows.Media;
using Tools = ConnectivitySender.Tools;

namespace ConnectivitySender
{
    /// <summary>
    /// LegalNoticeWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class LegalNoticeWindow : Window
    {
        public Rect MonitorBound { get; set; }

        public LegalNoticeWindow()
        {
            InitializeComponent();
            if (!Tools.VenderConfig.UseTrayIcon)
            {
                this.Topmost = false;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Tools.VenderConfig.UseTrayIcon)
            {
                this.Top = this.MonitorBound.Top + this.MonitorBound.Height - this.ActualHeight;
                this.Left = this.MonitorBound.Left + this.MonitorBound.Width - this.ActualWidth;
            }

            string senderName = Properties.Settings.Default.MachineName;
            if (string.IsNullOrWhiteSpace(senderName))
            {
                senderName = Environment.MachineName;
            }
            this.CaptionGrid.Background = new SolidColorBrush(SenderColor.GetColor(senderName));
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
