/*
 * Edits the sender name and send quality, and shows the name's color in the caption bar. The name
 * comes from saved settings, or from the machine name when the setting is blank, and the box falls
 * back to the machine name again whenever it is left empty. In tray mode the window hides from
 * Alt+Tab, sits at the bottom-right of MonitorBound, which the caller sets before showing it, and
 * closes once keyboard focus leaves it.
 */
using System;
using System.Windows;
using ConnectivitySender.Tools;

namespace ConnectivitySender {
	/// <summary>
	/// SettingWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class SettingWindow : Window {
		/// <summary>
		/// Set once Closing runs, so the focus-loss, close-button and update-link handlers don't
		/// call Close again on a window that is already closing.
		/// </summary>
		private bool closingFlag = false;

		public Rect MonitorBound { get; set; }

		public SettingWindow() {
			InitializeComponent();
			if (!VenderConfig.UseTrayIcon) {
				this.Topmost = false;
				this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			if (VenderConfig.UseTrayIcon) {
				WindowTool.HideWindowFromAltTab(this);
			}

			if (VenderConfig.UseTrayIcon) {
				this.UpdateWindowPosition();
			}

			string name = Properties.Settings.Default.MachineName;
			if (string.IsNullOrWhiteSpace(name)) {
				name = Environment.MachineName;
			}
			this.NameTextBox.Text = name;

			this.UpdateCaptionColor();

			this.QualityComboBox.SelectedIndex = Properties.Settings.Default.SendQuality;

			this.NameTextBox.Focus();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			this.closingFlag = true;
		}

		/// <summary>
		/// ウィンドウ内をクリック操作した後にアクティブ状態が失われた場合(クリック操作した要素にフォーカスが移った場合は該当しない)にウィンドウを閉じる
		/// </summary>
		private void Window_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if (VenderConfig.UseTrayIcon) {
				if (!this.IsKeyboardFocusWithin && !this.closingFlag) {
					this.Close();
				}
			}
		}

		/// <summary>
		/// 閉じる
		/// </summary>
		private void CloseButton_Click(object sender, RoutedEventArgs e) {
			if (!this.closingFlag) {
				this.Close();
			}
		}

		private void UpdateWindowPosition() {
			double monitorBottom = this.MonitorBound.Top + this.MonitorBound.Height;
			double monitorRight = this.MonitorBound.Left + this.MonitorBound.Width;
			// ActualHeight and ActualWidth are only known after layout, which is why this runs
			// from Loaded; for example, a monitor with Top 0 and Height 1040 and a window 300 high
			// give Top 740.
			this.Top = monitorBottom - this.ActualHeight;
			this.Left = monitorRight - this.ActualWidth;
		}

		private void NameTextBox_LostFocus(object sender, RoutedEventArgs e) {
			if (string.IsNullOrWhiteSpace(this.NameTextBox.Text)) {
				this.NameTextBox.Text = Environment.MachineName;
			}
			this.UpdateCaptionColor();
		}

		private void UpdateCaptionColor() {
			var color = SenderColor.GetColor(this.NameTextBox.Text);
			this.CaptionBar.Background = new System.Windows.Media.SolidColorBrush(color);
		}

		private void CheckUpdateText_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			// The answer is shown even when there is no update. In tray mode this window closes
			// first: the answer's message box would make it its owner, and this window closes as
			// soon as the box takes the focus, taking the box with it.
			if (VenderConfig.UseTrayIcon && !this.closingFlag) {
				this.Close();
			}
			(Application.Current.MainWindow as MainWindow)?.CheckForUpdate(true);
		}

		private void AboutText_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			// In tray mode the notice has no owner, so it stays open when this window closes on
			// losing focus to the dialog. Otherwise the notice is made at least as wide and as
			// tall as this window.
			var legalNoticeWindow = new LegalNoticeWindow() {
				MonitorBound = this.MonitorBound,
				Owner = VenderConfig.UseTrayIcon ? null : this
			};
			if (!VenderConfig.UseTrayIcon) {
				legalNoticeWindow.Width = Math.Max(this.Width, legalNoticeWindow.Width);
				legalNoticeWindow.MinHeight = Math.Max(this.ActualHeight, legalNoticeWindow.MinHeight);
			}
			legalNoticeWindow.ShowDialog();
		}
	}
}
