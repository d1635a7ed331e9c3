using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Tools = ConnectivitySender.Tools;

namespace ConnectivitySender
{
    /// <summary>
    /// ManualConnectWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ManualConnectWindow : Window
    {
        public Rect MonitorBound { get; set; }
        public string SenderName { get; set; }

        /// <summary>
        /// Called with the typed address (address or address:port) when Connect is pressed.
        /// </summary>
        public Action<ManualConnectWindow, string> OnConnectionRequest { get; set; }

        public ManualConnectWindow()
        {
            InitializeComponent();
            // As PinCodeWindow: centred on its owner without a tray icon, positioned in
            // Window_Loaded with one.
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

            this.CaptionGrid.Background = new SolidColorBrush(SenderColor.GetColor(this.SenderName));

            // The address of the last manual connection that succeeded.
            this.AddressTextBox.Text = Properties.Settings.Default.LastManualIp;
            this.AddressTextBox.SelectAll();
            this.AddressTextBox.Focus();
        }

        /// <summary>
        /// Shows why the connection failed; the user can then try again.
        /// </summary>
        public void DisplayConnectionError(string errorString, int errorCode)
        {
            this.StatusText.Text = string.IsNullOrEmpty(errorString) ?
                Properties.Resources.Manual_ConnFailCheck : Properties.Resources.Manual_ConnFail + Environment.NewLine + errorString;
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            string address = this.AddressTextBox.Text.Trim();
            if (address.Length == 0)
            {
                return;
            }
            this.StatusText.Text = Properties.Resources.Manual_Connecting;
            this.OnConnectionRequest?.Invoke(this, address);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }
    }
}
