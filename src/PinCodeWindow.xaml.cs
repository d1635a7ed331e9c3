/*
 * Collects a PIN from keystrokes and reports it through PinCodeEntered once TargetLength
 * characters are typed. Escape, the close button or closing the window instead report a
 * cancellation with a null PIN. The notified flag makes Window_Closing report a cancellation only
 * when no result or cancellation has been raised yet. DisplayPinMismatch clears the flag and the
 * entry so the user can try again. Legacy mode shows up to four digits in separate boxes;
 * otherwise a single text shows the entry padded with dashes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Tools = ConnectivitySender.Tools;

namespace ConnectivitySender
{
    /// <summary>
    /// PinCodeWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PinCodeWindow : Window
    {

        /// <summary>
        /// Used only in tray-icon mode, where the window's bottom-right corner is placed on this
        /// rectangle's bottom-right corner.
        /// </summary>
        public Rect MonitorBound { get; set; }
        public string TargetName { get; set; }
        public string SenderName { get; set; }
        /// <summary>
        /// Entry completes once pinString reaches this length, and it sets how many dashes pad the
        /// display.
        /// </summary>
        public int TargetLength { get; set; }
        public bool LegacyMode { get; set; }

        private string pinString = "";
        /// <summary>
        /// Set to true once a result or cancellation has been raised, so a later close does not
        /// raise a second cancellation.
        /// </summary>
        private bool notified = false;


        public PinCodeWindow()
        {
            InitializeComponent();
            // Without the tray icon the window is not topmost and opens centred on its owner.
            if (!Tools.VenderConfig.UseTrayIcon)
            {
                this.Topmost = false;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Tools.VenderConfig.UseTrayIcon)
            {
                // Runs in Loaded because ActualHeight and ActualWidth are only set after layout.
                this.UpdateWindowPosition();
            }
            this.UpdateCaptionColor();
            this.NameText.Text = string.Format("'{0}'", this.TargetName);
            this.pinString = "";
            this.UpdatePinString();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!this.notified)
            {
                this.notified = true;
                this.PinCodeEntered?.Invoke(this, new PinCodeWindowEventArgs(null, true));
            }
        }

        private void UpdateWindowPosition()
        {
            // For example, a bound at 0,0 of 1920x1040 with a 300x200 window gives Top 840 and
            // Left 1620.
            var y = this.MonitorBound.Top + this.MonitorBound.Height;
            var x = this.MonitorBound.Left + this.MonitorBound.Width;
            this.Top = y - this.ActualHeight;
            this.Left = x - this.ActualWidth;
        }

        private void UpdateCaptionColor()
        {
            this.CaptionGrid.Background = new SolidColorBrush(SenderColor.GetColor(this.SenderName));
        }

        public void DisplayPinMismatch()
        {
            // Clearing the flag lets the next completed entry or a close report again.
            this.notified = false;
            this.pinString = "";
            this.UpdatePinString();
            this.ErrorText.Text = Properties.Resources.PinCode_Error;
        }

        private void UpdatePinString()
        {
            this.PinCodeText.Visibility = (this.LegacyMode ? Visibility.Collapsed : Visibility.Visible);
            this.LegacyPanel.Visibility = (this.LegacyMode ? Visibility.Visible : Visibility.Collapsed);
            if (this.LegacyMode)
            {
                // Only the first four characters are shown in legacy mode.
                this.Digit1Text.Text = (this.pinString.Length > 0) ? this.pinString.Substring(0, 1) : "";
                this.Digit2Text.Text = (this.pinString.Length > 1) ? this.pinString.Substring(1, 1) : "";
                this.Digit3Text.Text = (this.pinString.Length > 2) ? this.pinString.Substring(2, 1) : "";
                this.Digit4Text.Text = (this.pinString.Length > 3) ? this.pinString.Substring(3, 1) : "";
            }
            else
            {
                string text = this.pinString;
                // For example, TargetLength 6 with "ab" shows "ab----"; an entry at or over the
                // target gets no dashes.
                for(var i = 0; i < (this.TargetLength - pinString.Length); i++)
                {
                    text += "-";
                }
                this.PinCodeText.Text = text;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // When an IME handles the key, the real key is in ImeProcessedKey.
            var key = e.Key.Equals(Key.ImeProcessed) ? e.ImeProcessedKey : e.Key;
            switch (key) {
                case Key.Escape:
                    // Escape only raises the cancellation; it does not close the window.
                    this.notified = true;
                    this.PinCodeEntered?.Invoke(this, new PinCodeWindowEventArgs(null, true));
                    break;
                case Key.Back:
                // Delete acts like Backspace: it removes the last character and clears any
                // mismatch message.
                case Key.Delete:
                    if (this.pinString.Length > 0)
                    {
                        this.pinString = this.pinString.Substring(0, this.pinString.Length - 1);
                    }
                    this.UpdatePinString();
                    this.ErrorText.Text = "";
                    break;
            }
        }

        private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Text))
            {
                return;
            }
            // Letters, digits and #+=* are accepted; in legacy mode the digit check below keeps
            // the digits only.
            var regex = new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9#+=*]{1}$");
            // Only the first character of the composed text is checked and appended; any further
            // characters are dropped.
            if (!regex.IsMatch(e.Text.Substring(0, 1)))
            {
                return;
            }
            if (this.LegacyMode)
            {
                if (!char.IsDigit(e.Text[0]))
                {
                    return;
                }
            }
            this.pinString += e.Text.Substring(0, 1);
            this.UpdatePinString();
            this.ErrorText.Text = "";
            // Raised for every accepted character while the length is at or above TargetLength.
            if (this.pinString.Length >= this.TargetLength)
            {
                this.notified = true;
                this.PinCodeEntered?.Invoke(this, new PinCodeWindowEventArgs(this.pinString, false));
            }
        }

        public event EventHandler<PinCodeWindowEventArgs> PinCodeEntered;
        public class PinCodeWindowEventArgs : EventArgs
        {
            /// <summary>
            /// PinCode is null whenever Canceled is true.
            /// </summary>
            public PinCodeWindowEventArgs(string pin, bool canceled) { this.PinCode = pin; this.Canceled = canceled; }
            public string PinCode { get; private set; }
            public bool Canceled { get; private set; }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The button raises the cancellation but does not close the window itself.
            this.notified = true;
            this.PinCodeEntered?.Invoke(this, new PinCodeWindowEventArgs(null, true));
        }
    }
}
