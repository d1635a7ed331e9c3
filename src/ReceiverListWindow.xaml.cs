/*
 * Runs the sender's main window: it lists discovered receivers, starts a native sender engine
 * session for the chosen one, and mirrors that session's state. Choosing a list item or confirming
 * the manual-connect dialog goes through InitiateConnection to StartService, which creates the
 * engine context and registers callbacks. Those callbacks re-post themselves to the UI dispatcher,
 * move the window between list mode and a compact sending layout, open PIN and transfer windows,
 * and tear the session down on error. senderContext is the handle every engine request shares and
 * is zero when idle; a non-null targetReceiver means a send is under way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using NLog;
using ConnectivitySender.Tools;
using System.Media;
using System.Windows.Shell;
using System.Windows.Media.Effects;
using System.IO;

namespace ConnectivitySender
{
    /// <summary>
    /// ReceiverListWindow.xaml 
    /// </summary>
    public partial class ReceiverListWindow : Window
    {
        /// <summary>
        /// Screen name matched against MultiScreen.AllScreens in GetMonitorBound; when no screen
        /// has this name, or it is null, the primary screen's working area is used instead.
        /// </summary>
        public string MonitorName { get; set; }

        /// <summary>
        /// Set at the start of Window_Closing and never cleared; the PIN handler and
        /// UpdateTransferError check it so that no list-mode switch or transfer message is started
        /// while the window is shutting down.
        /// </summary>
        private bool windowClosing = false;
        /// <summary>
        /// Non-null only while the five-second timer that clears the per-receiver error texts is
        /// pending; InitiateErrorCleanTImer and CleanupErrorCleanTimer keep at most one such timer
        /// alive.
        /// </summary>
        private DispatcherTimer errorCleanTimer = null;

        /// <summary>
        /// True while the window is in its compact sending layout; MakeWindowSmall and
        /// MakeWindowTall check it so that repeated calls do not shrink or grow the window twice.
        /// </summary>
        private bool smallWindow = false;
        /// <summary>
        /// Pixels the window height changes between the list and sending layouts, and in tray mode
        /// also how far Top moves so the bottom edge stays put; HEIGHT_ANI_DUR is the length of
        /// that animation in milliseconds.
        /// </summary>
        private const double HEIGHT_DIFF = 114.0;
        private const double HEIGHT_ANI_DUR = 50.0;

        /// <summary>
        /// Timer that hides the window two seconds after a connection is established in tray mode;
        /// a mouse press anywhere in the window cancels it.
        /// </summary>
        private DispatcherTimer hideTimer = null;

        /// <summary>
        /// Last pause flags applied by UpdatePauseResumeState; pausedBySender decides whether a
        /// click requests resume or pause, and ShowConnectedState replays both flags when a
        /// connection comes up.
        /// </summary>
        private bool pausedByReceiver = false;
        private bool pausedBySender = false; 
        /// <summary>
        /// Pending delayed update of the pause button; each new update cancels the previous one, so
        /// at most one is queued.
        /// </summary>
        private DispatcherTimer pauseUpdateTimer = null;

        /// <summary>
        /// Own copy of the receiver being connected to; non-null means a session is in progress
        /// (see IsSending), and SwitchToListMode resets it to null.
        /// </summary>
        private SsdpReceiverDev targetReceiver = null;

        /// <summary>
        /// The delegates handed to the native engine are kept in fields so the garbage collector
        /// cannot reclaim them while the engine still holds function pointers to them; StartService
        /// creates and registers them only once it has a context.
        /// </summary>
        private SenderEngineInterop.ConnectionCallback connectionCallbackInstance = null;
        private SenderEngineInterop.ErrorCallback errorCallbackInstance = null;
        private SenderEngineInterop.PauseResumeCallback pauseResumeCallbackInstance = null;
        private SenderEngineInterop.BackChannelDataCallback backChannelDataCallbackInstance = null;
        private SenderEngineInterop.WindowStateCallback windowStateCallbackInstance = null;
        private SenderEngineInterop.FileAvailableCallback fileAvailableCallbackInstance = null;
        private SenderEngineInterop.TransferProgressCallback transferProgressCallbackInstance = null;
        private SenderEngineInterop.TransferClipboardCallback transferClipboardCallbackInstance = null;
        private SenderEngineInterop.TransferErrorCallback transferErrorCallbackInstance = null;
        private SenderEngineInterop.PinRequestCallback pinRequestCallbackInstance = null;

        /// <summary>
        /// Child dialogs are tracked so that only one of each is open at a time; each field is
        /// reset to null by that dialog's Closed handler.
        /// </summary>
        private PinCodeWindow pinCodeWindow = null;
        private ManualConnectWindow manualConnectWindow = null;
        private SettingWindow settingWindow = null;

        /// <summary>
        /// Repeats the sleep-prevention call every 30 seconds while in sending mode.
        /// </summary>
        private DispatcherTimer wakeupTimer = null;
        /// <summary>
        /// Mute state of the master volume saved by MuteMasterVolume when a session starts and
        /// restored by ResumeMasterVolume when it stops.
        /// </summary>
        private bool originalMuteState = false;

        /// <summary>
        /// Stays false until the engine's first file-available callback, so
        /// UpdateTransferButtonState leaves the upload and download buttons untouched until then.
        /// </summary>
        private bool canTransferFile = false;
        /// <summary>
        /// availableFile is the file the receiver offers for download, or null; transferInfo is the
        /// single file transfer in progress, or null when none runs.
        /// </summary>
        private AvailableFileInfo availableFile = null;
        private FileTransferProgressInfo transferInfo = null;
        private TransferProgressWindow transferProgressWindow = null;
        
        /// <summary>
        /// Returns the assembly's title attribute for the window caption; if the attribute is
        /// absent GetCustomAttribute yields null, reading Title throws, and the catch falls back to
        /// the assembly's full name.
        /// </summary>
        private string GetAssemblyFullName()
        {
            var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            try
            {
                var attr = executingAssembly.GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>();
                return attr.Title;
            }
            catch (Exception)
            {
                return executingAssembly.FullName;
            }
        }

        /// <summary>
        /// Receiver-side window mode last reported by the engine; WinCtrlButton_Click compares
        /// against it so an unchanged mode is not requested again.
        /// </summary>
        private int currentWindowState = SenderEngineInterop.WINDOW_STATE_SINGLE;
        /// <summary>
        /// Native session handle used by every engine call; IntPtr.Zero means no session, and most
        /// handlers skip their engine request in that case.
        /// </summary>
        private IntPtr senderContext = IntPtr.Zero;

        /// <summary>
        /// Shapes the window in one of two ways chosen by VenderConfig.UseTrayIcon: a topmost popup
        /// with no taskbar entry and no caption buttons, or a normal centred window with minimize
        /// and close buttons and dragging by the caption bar.
        /// </summary>
        public ReceiverListWindow()
        {
            InitializeComponent();

            Title = GetAssemblyFullName();

            if (VenderConfig.UseTrayIcon)
            {
                // タスクトレイアイコンの矩形内クリック時にActivateが正常に起動しない問題があるため、TopMostウィンドウとする
                this.Topmost = true;

                // タスクバーにウインドウを表示しない
                this.ShowInTaskbar = false;

                // 最小化ボタン・閉じるボタンを表示しない
                this.MinimizeButton.Visibility = System.Windows.Visibility.Collapsed;
                this.CloseButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                // 通常のアプリケーションウインドウとなる
                this.Topmost = false;

                // スタートアップ時の画面位置はタスクバーを避けた中央を基本とする
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // タスクバーにウインドウを表示
                this.ShowInTaskbar = true;

                // 最小化ボタン・閉じるボタンを表示
                this.MinimizeButton.Visibility = System.Windows.Visibility.Visible;
                this.CloseButton.Visibility = System.Windows.Visibility.Visible;

                // ドラッグ移動を有効にしてウインドウ位置の記憶･復帰を行えるようにする
                SetupDragMove();
            }
        }

        /// <summary>
        /// Subscribes to static system events; a static event keeps its handler's window reachable,
        /// so Window_Closing removes both handlers again.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // 画面解像度変化の検知
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;

            // LogOff等のセッション変化の検知
            Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        }

        /// <summary>
        /// Runs once the visual tree exists, so the caption colour can be painted onto the named
        /// controls from the configured or default machine name.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (VenderConfig.UseTrayIcon)
            {
	            // タスクバーにウインドウを表示しない 
                WindowTool.HideWindowFromAltTab(this);
            }

            // タイトルバー表示色の反映（SettingWindow初期化の実行前に行う）
            UpdateCaptionColor();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// In tray mode the window acts as a popup and slides away as soon as keyboard focus leaves
        /// it and its children; focus moving into a separate window such as a child dialog also
        /// counts, and the settings and manual-connect close handlers bring it back with
        /// ShowWithAnimation.
        /// </summary>
        private void Window_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // フォーカスが外れたら非表示とする
            if (VenderConfig.UseTrayIcon && !IsKeyboardFocusWithin)
            {
                HideWithAnimation();
            }
        }

        /// <summary>
        /// Pins the window to the bottom-right corner of its monitor's working area. Example:
        /// working area at 0,0 sized 1920x1040 and a 300x400 window give Top 640 and Left 1620.
        /// </summary>
        private void UpdateWindowPosition()
        {
            Rect bound = this.GetMonitorBound();
            double bottom = bound.Top + bound.Height;
            double right = bound.Left + bound.Width;

            Top = bottom - ActualHeight;
            Left = right - ActualWidth;
        }

        /// <summary>
        /// windowClosing is set first so that dialogs closed below, such as the PIN window whose
        /// handler would otherwise stop the service and switch to list mode, skip that work.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            windowClosing = true;

            // PIN入力ウインドウを閉じる処理
            ClosePinCodeWindow();

            // 転送進捗ウインドウを閉じる処理
            CloseTransferProgressWindow();
            // 転送完了ウインドウを閉じる処理
            CloseTransferCompleteWindow();

            // SourceInitialized時の後処理
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;

            // Clears the engine callbacks, stops the session and restores the saved mute state, if
            // a session exists.
            StopService();

            // バックチャネルイベント受信サービスを停止する
            StopBackChannel();

            // 再生/一時停止ボタンの更新タイマーのキャンセル
            CleanupPauseButtonUpdateTimer();

            // エラー表示クリーンアップ処理のキャンセル
            CleanupErrorCleanTimer();

            // 表示抑制のキャンセル
            ClearHideTimer();

            // スリープ抑制のキャンセル
            StopWakeUpTimer();
        }

        /// <summary>
        /// Working area of the monitor named by MonitorName, else of the primary screen, else an
        /// empty rectangle at the origin when no primary screen is known.
        /// </summary>
        private Rect GetMonitorBound()
        {
            foreach (var screen in MultiScreen.AllScreens)
            {
                if (screen.Name == MonitorName)
                {
                    return screen.WorkingArea;
                }
            }

            var primary = MultiScreen.PrimaryScreen;
            if (primary != null)
            {
                return primary.WorkingArea;
            }
            else
            {
                return new Rect(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the spinner's space in the layout when searching
        /// stops.
        /// </summary>
        public void SetSearchIndicatorState(bool isSearching)
        {
            SearchSpinner.Visibility = isSearching ? Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// True from InitiateConnection until SwitchToListMode; ShowWithAnimation uses it to choose
        /// which control receives focus.
        /// </summary>
        public bool IsSending { get { return targetReceiver != null; } }

        /// <summary>
        /// Replaces all items with the Clone results of the given devices; later code marks these
        /// list items with Connecting and ErrorString.
        /// </summary>
        public void UpdateReceiverList(List<SsdpReceiverDev> list)
        {
            ReceiverListBox.Items.Clear();
            foreach (var dev in list)
            {
                ReceiverListBox.Items.Add(dev.Clone());
            }
        }

        /// <summary>
        /// Selecting a receiver starts the connection and disables the list until SwitchToListMode
        /// enables it again. Clearing SelectedItem fires this handler once more, where the null
        /// item returns at once; SwitchToSendingMode then does nothing if InitiateConnection
        /// already failed and reset targetReceiver.
        /// </summary>
        private void ReceiverListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = ReceiverListBox.SelectedItem as SsdpReceiverDev;
            if (item == null)
            {
                return;
            }

            ReceiverListBox.IsEnabled = false;

            InitiateConnection(item);
            item.Connecting = true;

            ReceiverListBox.SelectedItem = null;
            ReceiverListBox.Items.Refresh();

            SwitchToSendingMode(false);
        }

        /// <summary>
        /// Returns to the receiver list after a session ends or fails: transfer UI is closed, every
        /// item loses its connecting mark, and only the item whose Uuid matches targetReceiver gets
        /// the text for errorCode. targetReceiver is cleared only near the end because the loop
        /// needs its Uuid; showFlag goes to MakeWindowTall to slide the window in once resizing
        /// ends.
        /// </summary>
        private void SwitchToListMode(int errorCode, bool showFlag = false)
        {
            // 受信者一覧モードへの切り替え

            // 転送進捗ウインドウを閉じる処理
            CloseTransferProgressWindow();
            CloseTransferCompleteWindow();
            transferInfo = null;
            DisableTransferButtons();

            // 再生/一時停止ボタンの更新タイマーのキャンセル
            CleanupPauseButtonUpdateTimer();

            if (targetReceiver != null)
            {
                targetReceiver.Connecting = false;
            }

            bool displayError = false;

            // 通常コードのみとしてリストアイテムの表示を更新
            // 異常コードや接続不可時はリストアイテムのエラー表示を更新
            foreach (var item in ReceiverListBox.Items)
            {
                var dev = item as SsdpReceiverDev;
                dev.Connecting = false;

                // Example: errorCode 0 maps to an empty string, so the target item's error is
                // cleared and no clean-up timer starts; a code listed in GetErrorString sets a
                // message and arms the five-second timer.
                if (targetReceiver != null && targetReceiver.Uuid == dev.Uuid)
                {
                    string errorString = GetErrorString(errorCode);
                    dev.ErrorString = errorString;
                    if (!string.IsNullOrWhiteSpace(errorString))
                    {
                        displayError = true;
                    }
                }
            }
            ReceiverListBox.Items.Refresh();
            ReceiverListBox.IsEnabled = true;

            ManualGrid.Visibility = System.Windows.Visibility.Visible;
            SendStatusGrid.Visibility = Visibility.Collapsed;
            MakeWindowTall(showFlag);

            targetReceiver = null;

            if (displayError)
            {
                InitiateErrorCleanTImer();
            }

            // スリープ抑制のキャンセル
            StopWakeUpTimer();
        }

        /// <summary>
        /// Maps engine error codes to localized list messages; any code not listed, including 0,
        /// yields an empty string, which callers treat as nothing to show.
        /// </summary>
        private string GetErrorString(int errorCode)
        {
            switch (errorCode)
            {
                case -21007:
                case -21006:
                case -21005:
                case -21004:
                case -23007:
                case -23006:
                case -23005:
                case -23004:
                    return Properties.Resources.List_ErrorConnect;
                case -21008:
                case -23008:
                    return Properties.Resources.List_ErrorLimit;
                case -23011:
                    return Properties.Resources.List_ErrorInvalidReceiver;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Shows error texts for five seconds: the one-shot tick clears ErrorString on every item,
        /// refreshes the list and stops and drops its own timer. Starting again replaces a pending
        /// timer, so the latest error gets the full five seconds.
        /// </summary>
        private void InitiateErrorCleanTImer()
        {
	        CleanupErrorCleanTimer();

            errorCleanTimer = new DispatcherTimer();
            errorCleanTimer.Interval = TimeSpan.FromSeconds(5);
            errorCleanTimer.Tick += (s, e) =>
            {
                foreach (var item in ReceiverListBox.Items)
                {
                    var dev = item as SsdpReceiverDev;
                    dev.ErrorString = "";
                }
                ReceiverListBox.Items.Refresh();
                CleanupErrorCleanTimer();
            };
            errorCleanTimer.Start();
        }

        private void CleanupErrorCleanTimer()
        {
            if (errorCleanTimer != null)
            {
                errorCleanTimer.Stop();
                errorCleanTimer = null;
            }
        }

        /// <summary>
        /// Switches to the compact sending layout for targetReceiver: the connecting indicator
        /// shows, stop and pause stay disabled until ShowConnectedState and the pause timer enable
        /// them, and sleep prevention starts. Does nothing when no target is set.
        /// </summary>
        private void SwitchToSendingMode(bool showFlag)
        {
            // 送信モードへの切り替え

            if (targetReceiver == null)
            {
                return;
            }

            // 一時停止及び操作制御ボタンの状態を初期状態に戻す
            ConnectIndicator.Visibility = Visibility.Visible;
            NameText.Text = targetReceiver.Name;
            StopButton.IsEnabled = false;	// 切断→停止状態に戻す
            CleanupPauseButtonUpdateTimer();
            // InitializePauseButton resets the flags and images but also enables the button, so
            // the next line disables it again until the connection is up.
            InitializePauseButton();
            PauseButton.IsEnabled = false;	// 一時停止→停止状態に戻す
            UpdateInputControlButtonState();

            ManualGrid.Visibility = System.Windows.Visibility.Hidden;
            SendStatusGrid.Visibility = Visibility.Visible;
            MakeWindowSmall(showFlag);

            // スリープ抑制の開始
            StartWakeUpTimer();
        }

        /// <summary>
        /// Runs when the engine reports the control connection. A manual connection (Uuid "MANUAL")
        /// closes its dialogs, switches to the sending layout with a slide-in and saves the
        /// address; a discovered receiver that needed a PIN closes the PIN window and slides this
        /// window back in. Then the indicator hides and stop is enabled.
        /// </summary>
        private void ShowConnectedState()
        {
            if (targetReceiver == null)
	        {
		        return;
	        }

            if (targetReceiver.Uuid == "MANUAL")
            {
                // 手動で機器を指定して接続する場合、設定情報として次回スタートアップ時に指定する機器として保存する
                ClosePinCodeWindow();
                CloseManualConnectWindow();

                SwitchToSendingMode(true);
	            SaveManualConnectionIpToSetting(targetReceiver.Url);
            }
            else if (pinCodeWindow != null)
            {
                ClosePinCodeWindow();

                // 画面中央に表示するすると邪魔になるためタスクトレイ左クリック画面表示と同じ位置に表示する
                ShowWithAnimation();
            }

            // 接続済み状態（切断・一時停止・操作制御等ボタン表示）に遷移する
            ConnectIndicator.Visibility = Visibility.Hidden;
            StopButton.IsEnabled = true;
            // The pause button is re-enabled from the stored flags 600 ms later rather than at
            // once.
            InitiatePauseButtonUpdateTimer(pausedByReceiver, pausedBySender, 600);

            // 画面キャプチャの送出が行われるが表示を継続する必要は特に無いのでウインドウ表示は抑制する
            if (VenderConfig.UseTrayIcon)
            {
                InitiateHideTimer();
            }
        }

        /// <summary>
        /// Does nothing without a target, so an error reported after the session has already been
        /// reset does not touch the list again. Otherwise returns to list mode with the error on
        /// the target item and also passes the message and code to an open manual-connect dialog.
        /// </summary>
        private void DisplayErrorAndSwitchToListMode(int errorCode)
        {
	        if (targetReceiver == null)
            {
                return;
            }

            // 受信者一覧モードに遷移し、対象受信者の接続中状態を解除しエラーを表示する
            SwitchToListMode(errorCode);

            if (manualConnectWindow != null)
            {
                manualConnectWindow.DisplayConnectionError(GetErrorString(errorCode), errorCode);
            }
        }

        /// <summary>
        /// Only asks the engine to disconnect and disables the button; this handler itself does not
        /// switch to list mode.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
	        // 送信接続を切断し、受信者一覧モードに戻る
	        if (senderContext != IntPtr.Zero)
            {
                SenderEngineInterop.RequestDisconnect(senderContext);
	        }

	        StopButton.IsEnabled = false;
        }

        /// <summary>
        /// Collapses the top and bottom grid rows and animates the height down by HEIGHT_DIFF over
        /// 50 ms; in tray mode Top moves down by the same amount so the bottom edge stays anchored.
        /// Example: height 400 and Top 600 end at 286 and 714. With showFlag the window slides in
        /// via ShowWithAnimation when the storyboard completes.
        /// </summary>
        private void MakeWindowSmall(bool showFlag)
        {
            if (smallWindow)
            {
                return;
            }

            smallWindow = true;

            TopRow.Height = new GridLength(0, GridUnitType.Pixel);
            BottomRow.Height = new GridLength(0, GridUnitType.Pixel);

            Storyboard sb = new Storyboard();

            DoubleAnimation da1 = new DoubleAnimation(this.ActualHeight, this.ActualHeight - HEIGHT_DIFF, new Duration(TimeSpan.FromMilliseconds(HEIGHT_ANI_DUR)));
            Storyboard.SetTarget(da1, this);
            Storyboard.SetTargetProperty(da1, new PropertyPath(HeightProperty.Name));
            sb.Children.Add(da1);

            if (VenderConfig.UseTrayIcon)
            {
                DoubleAnimation da2 = new DoubleAnimation(this.Top, this.Top + HEIGHT_DIFF, new Duration(TimeSpan.FromMilliseconds(HEIGHT_ANI_DUR)));
                Storyboard.SetTarget(da2, this);
                Storyboard.SetTargetProperty(da2, new PropertyPath(TopProperty.Name));
                sb.Children.Add(da2);
            }

            if (showFlag)
            {
                sb.Completed += (s, a) =>
                {
                    ShowWithAnimation();
                };
            }
            sb.Begin();
        }

        /// <summary>
        /// Reverse of MakeWindowSmall: restores the rows to 36 and 48 pixels, grows the height by
        /// HEIGHT_DIFF and in tray mode moves Top up by the same amount; it does nothing unless the
        /// window is currently small.
        /// </summary>
        private void MakeWindowTall(bool showFlag)
        {
            if (!smallWindow)
            {
                return;
            }

            smallWindow = false;

            TopRow.Height = new GridLength(36, GridUnitType.Pixel);
            BottomRow.Height = new GridLength(48, GridUnitType.Pixel);

            Storyboard sb = new Storyboard();

            DoubleAnimation da1 = new DoubleAnimation(this.ActualHeight, this.ActualHeight + HEIGHT_DIFF, new Duration(TimeSpan.FromMilliseconds(HEIGHT_ANI_DUR)));
            Storyboard.SetTarget(da1, this);
            Storyboard.SetTargetProperty(da1, new PropertyPath(HeightProperty.Name));
            sb.Children.Add(da1);

            if (VenderConfig.UseTrayIcon)
            {
                DoubleAnimation da2 = new DoubleAnimation(this.Top, this.Top - HEIGHT_DIFF, new Duration(TimeSpan.FromMilliseconds(HEIGHT_ANI_DUR)));
                Storyboard.SetTarget(da2, this);
                Storyboard.SetTargetProperty(da2, new PropertyPath(TopProperty.Name));
                sb.Children.Add(da2);
            }

            if (showFlag)
            {
                sb.Completed += (s, a) =>
                {
                    ShowWithAnimation();
                };
            }
            sb.Begin();
        }

        /// <summary>
        /// One-shot two-second timer; any earlier hide timer is dropped first, and the tick hides
        /// the window and clears itself.
        /// </summary>
        private void InitiateHideTimer()
        {
            ClearHideTimer();

            hideTimer = new DispatcherTimer();
            hideTimer.Interval = TimeSpan.FromSeconds(2.0);
            hideTimer.Tick += (s, e) =>
            {
                HideWithAnimation();

                ClearHideTimer();
            };
            hideTimer.Start();
        }

        private void ClearHideTimer()
        {
            if (hideTimer != null)
            {
                hideTimer.Stop();
                hideTimer = null;
            }
        }

        /// <summary>
        /// Slides the window's top edge down to the bottom of its monitor's working area in 100 ms,
        /// then hides it. The finished animation keeps holding Top, so ShowWithAnimation removes it
        /// before setting Top again.
        /// </summary>
        private void HideWithAnimation()
        {
            Rect bound = GetMonitorBound();

            var animation = new DoubleAnimation(this.Top, bound.Bottom, new Duration(TimeSpan.FromMilliseconds(100)));
            animation.Completed += (s, e) => {
                this.Hide();
            };
            this.BeginAnimation(TopProperty, animation);
        }

        /// <summary>
        /// Any mouse press inside the window cancels a pending automatic hide.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ClearHideTimer();
        }

        /// <summary>
        /// Brings the window up and focuses the pause button while sending, or the receiver list
        /// otherwise. In tray mode it first removes any Top animation, since an active animation
        /// overrides local values, then parks the window just below the working area at its right
        /// edge, shows it, and animates Top up by the window height over duration milliseconds; 0
        /// makes it jump into place.
        /// </summary>
        public void ShowWithAnimation(int duration = 100)
        {
            if (VenderConfig.UseTrayIcon)
            {
                // 受信者一覧ウインドウの場合、表示前に位置調整を行いアニメーションによってウインドウを表示させる
                Rect monitorBound = this.GetMonitorBound();

                BeginAnimation(TopProperty, null);
                this.Left = monitorBound.Right - this.Width;
                this.Top = monitorBound.Bottom;

                // 画面外への移動を経由して表示位置が最背面になるのでウインドウを前面に出す
                this.Show();
                // Queued on the dispatcher so the slide-in starts after the current Show call has
                // returned.
                this.Dispatcher.InvokeAsync(() =>
                {
                    DoubleAnimation animation = new DoubleAnimation(monitorBound.Bottom, monitorBound.Bottom - this.Height, new Duration(TimeSpan.FromMilliseconds(duration)));
                    animation.Completed += (s, e) => {
                        this.Activate();
                        if (IsSending)
                        {
                            this.PauseButton.Focus();
                        }
                        else
                        {
                            this.ReceiverListBox.Focus();
                        }
                    };
                    this.BeginAnimation(TopProperty, animation);
                });
            }
            else
            {
                this.Show();
                this.Activate();

                if (IsSending)
                {
                    this.PauseButton.Focus();
                }
                else
                {
                    this.ReceiverListBox.Focus();
                }
            }
        }

        private void InitializePauseButton()
        {
            // 停止状態とする
            UpdatePauseResumeState(false, false);
        }

        /// <summary>
        /// Stores both flags and shows the play image when the sender side is paused, the pause
        /// image otherwise; pausedByReceiver is only stored, for ShowConnectedState to replay. It
        /// also re-enables the button that PauseButton_Click disabled.
        /// </summary>
        private void UpdatePauseResumeState(bool receiverPause, bool senderPause)
        {
	        pausedByReceiver = receiverPause;
	        pausedBySender = senderPause;

	        PlayBtnImg.Visibility = pausedBySender ? Visibility.Visible : Visibility.Hidden;
	        PauseBtnImg.Visibility = pausedBySender ? Visibility.Hidden : Visibility.Visible;
	        PauseButton.IsEnabled = true;
        }

        /// <summary>
        /// Asks the engine to resume when pausedBySender is true and to pause otherwise; the button
        /// stays disabled until UpdatePauseResumeState runs again through the pause update timer.
        /// </summary>
        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
	        // 再生/一時停止ボタンが押されたときのクリック時動作

	        if (senderContext == IntPtr.Zero)
	        {
		        return;
	        }

	        if (pausedBySender)
	        {
                SenderEngineInterop.RequestResume(senderContext);
	        }
	        else
	        {
		        SenderEngineInterop.RequestPause(senderContext);
	        }

	        PauseButton.IsEnabled = false;
        }

        /// <summary>
        /// The flags are captured by the one-shot tick, so when several updates arrive within the
        /// delay only the last one is applied.
        /// </summary>
        private void InitiatePauseButtonUpdateTimer(bool receiverPause, bool senderPause, double delay = 400)
        {
	        // SENDER_CHANGED_FROM_RECEIVER時（受信端末側要求の再生/一時停止時）の状態表示切り替えは不安定性を避けて時間を置いて行うため状態更新タイマーを起動する（400msec）

	        CleanupPauseButtonUpdateTimer();

            pauseUpdateTimer = new DispatcherTimer();
            pauseUpdateTimer.Interval = TimeSpan.FromMilliseconds(delay);
            pauseUpdateTimer.Tick += (s, e) =>
            {
                CleanupPauseButtonUpdateTimer();
                UpdatePauseResumeState(receiverPause, senderPause);
            };
            pauseUpdateTimer.Start();
        }

        private void CleanupPauseButtonUpdateTimer()
        {
            if (pauseUpdateTimer != null)
            {
                pauseUpdateTimer.Stop();
                pauseUpdateTimer = null;
            }
        }

        /// <summary>
        /// Shows the on or off icon and tooltip for the persisted back-channel setting; it reads
        /// the setting rather than the session, so it is correct before a session exists.
        /// </summary>
        private void UpdateInputControlButtonState()
        {
	        // 操作制御ボタンの状態を反映する

	        bool useBackchannel = Properties.Settings.Default.UseBackchannel;

	        CtrlOnBtnImg.Visibility = useBackchannel ? Visibility.Visible : Visibility.Hidden;
	        CtrlOffBtnImg.Visibility = useBackchannel ? Visibility.Hidden : Visibility.Visible;
	        InputCtrlButton.ToolTip = useBackchannel ? Properties.Resources.List_InputEnabled : Properties.Resources.List_InputDisabled;
        }

        /// <summary>
        /// Flips and saves the persisted back-channel setting, then tells a running session.
        /// useBackchannel still holds the old value, so an old true sends 0 and an old false sends
        /// 1, which is the new state.
        /// </summary>
        private void InputCtrlButton_Click(object sender, RoutedEventArgs e)
        {
	        // 操作制御ボタンが押されたときのクリック時動作

	        bool useBackchannel = Properties.Settings.Default.UseBackchannel;

	        Properties.Settings.Default.UseBackchannel = !useBackchannel;
	        Properties.Settings.Default.Save();

	        UpdateInputControlButtonState();

	        if (senderContext != IntPtr.Zero)
	        {
		        SenderEngineInterop.SetBackchannelUseFlag(senderContext, useBackchannel ? 0 : 1);
	        }
        }

        /// <summary>
        /// The visible icon tells which mode a click asks for: MultiImg visible requests multi,
        /// otherwise single. Nothing is sent when that equals currentWindowState or no session
        /// exists.
        /// </summary>
        private void WinCtrlButton_Click(object sender, RoutedEventArgs e)
        {
            int newState = (MultiImg.Visibility == Visibility.Visible) ?
                SenderEngineInterop.WINDOW_STATE_MULTI : SenderEngineInterop.WINDOW_STATE_SINGLE;

            if (currentWindowState != newState && senderContext != IntPtr.Zero)
            {
                SenderEngineInterop.RequestWindowStateChange(senderContext, newState);
            }
        }

        /// <summary>
        /// Multi is offered only when the receiver shows two or more windows in single mode.
        /// Examples: count 3 in single mode shows MultiImg and enables the button; count 1 in
        /// single mode shows SingleImg and disables it; any non-single mode shows SingleImg with
        /// the button enabled.
        /// </summary>
        private void UpdateReceiverWindowState(int newState, int totalCount)
        {
            currentWindowState = newState;

            bool newFlag = (totalCount >= 2 && newState == SenderEngineInterop.WINDOW_STATE_SINGLE);
            SingleImg.Visibility = newFlag ? Visibility.Collapsed : Visibility.Visible;
            MultiImg.Visibility = newFlag ? Visibility.Visible : Visibility.Collapsed;

            WinCtrlButton.IsEnabled = (newFlag || (newState != SenderEngineInterop.WINDOW_STATE_SINGLE));
        }

        /// <summary>
        /// Stops any previous session first so that at most one engine context exists, then starts
        /// a session for a copy of dev marked as connecting.
        /// </summary>
        private void InitiateConnection(SsdpReceiverDev dev)
        {
            StopService();
            targetReceiver = dev.Clone();
            targetReceiver.Connecting = true;
            // If StartSender returns IntPtr.Zero, no callbacks are registered, so the failure is
            // shown as a failed connection and the window returns to the list.
            this.StartService(targetReceiver.Url);
            if (senderContext == IntPtr.Zero)
            {
                DisplayErrorAndSwitchToListMode(-21004);
            }
        }

        /// <summary>
        /// Converts the primary screen's bounds to device pixels with
        /// MultiScreen.MagnificationRatio, truncating toward zero; bounds 0,0,1280x720 at ratio 1.5
        /// give 0,0,1920x1080. With no primary screen all four values are 0.
        /// </summary>
        private void GetCaptureArea(out int offsetX, out int offsetY, out int captureWidth, out int captureHeight)
        {
            var primaryScreen = MultiScreen.PrimaryScreen;
            if (primaryScreen != null)
            {
                var bound = primaryScreen.Bounds;
                double magnification = MultiScreen.MagnificationRatio;
                // 画面の左上(X,Y), 横幅, 縦幅
                offsetX = (int)(bound.Left * magnification);
                offsetY = (int)(bound.Top * magnification);
                captureWidth = (int)(bound.Width * magnification);
                captureHeight = (int)(bound.Height * magnification);
            }
            else
            {
                offsetX = offsetY = captureWidth = captureHeight = 0;
            }
        }

        /// <summary>
        /// Maps the saved SendQuality index, which SettingWindow_Closing takes from the quality
        /// combo box's selected index, to the output size; index 0 and any unknown value give 0x0.
        /// </summary>
        private void GetScaleSize(out int scaleWidth, out int scaleHeight)
        {
	        switch (Properties.Settings.Default.SendQuality)
	        {
                case 4:
                    // 高速（解像度640x360）
                    scaleWidth = 640;
                    scaleHeight = 360;
                    break;
                case 3:
                    // 軽量（解像度960x540）
                    scaleWidth = 960;
                    scaleHeight = 540;
                    break;
                case 2:
                    // 標準（解像度1280x720）
                    scaleWidth = 1280;
                    scaleHeight = 720;
                    break;
                case 1:
                    // 高画質（解像度1920x1080）
                    scaleWidth = 1920;
                    scaleHeight = 1080;
                    break;
                case 0:
                default:
                    // 低遅延（キーショット通信、画面リサイズ処理なし）
                    scaleWidth = 0;
                    scaleHeight = 0;
                    break;
	        }
        }

        /// <summary>
        /// Only index 4 lowers the encoding rate, to 15 frames per second; every other index,
        /// including unknown ones, encodes at 30.
        /// </summary>
        private int GetEncodingFrameRate()
        {
	        switch (Properties.Settings.Default.SendQuality)
	        {
                case 4:
                    // 高速
                    return 15;
                case 3:
                    // 軽量
                    return 30;
                case 2:
                    // 標準
                    return 30;
                case 1:
                    // 高画質
                    return 30;
                case 0:
                default:
                    // 低遅延（キーショット通信）
                    return 30;
	        }
        }

        /// <summary>
        /// Name announced to receivers and used for the caption colour: the saved name if it
        /// contains non-whitespace text, else the OS machine name. SettingWindow_Closing stores an
        /// empty string when the typed name equals the OS name, so this fallback applies.
        /// </summary>
        private string GetMachineName()
        {
	        string name = Properties.Settings.Default.MachineName;
	        if (string.IsNullOrWhiteSpace(name))
	        {
		        name = Environment.MachineName;
	        }

	        return name;
        }

        /// <summary>
        /// Sets global encoder options first (H.264 always, HEVC added when enabled; AAC always,
        /// OGG added when enabled; hardware use after reset), then starts the engine with capture
        /// area, scaling, frame rate, magnification as a percentage (ratio 1.25 gives 125),
        /// back-channel flag, URL and name. Only when a context comes back are the callbacks
        /// registered and the volume muted.
        /// </summary>
        private void StartService(string url)
        {
            int codecFlag = SenderEngineInterop.ENGINE_CFG_ENCODER_H264;
	        codecFlag |= ExtConfig.UseHevcCodec ? SenderEngineInterop.ENGINE_CFG_ENCODER_HEVC : 0;
            SenderEngineInterop.SetSenderConfig(SenderEngineInterop.ENGINE_CFG_ENCODER, codecFlag);

            int audioCodecFlag = SenderEngineInterop.ENGINE_CFG_AUDIO_ENCODER_AAC;
	        audioCodecFlag |= ExtConfig.UseOggCodec ? SenderEngineInterop.ENGINE_CFG_AUDIO_ENCODER_OGG : 0;
            SenderEngineInterop.SetSenderConfig(SenderEngineInterop.ENGINE_CFG_AUDIO_ENCODER, audioCodecFlag);

            SenderEngineInterop.SetSenderConfig(SenderEngineInterop.ENGINE_CFG_USE_HW_AFTER_RESET, ExtConfig.HwAccelAfterReset ? 1 : 0);

            int offsetX, offsetY, captureWidth, captureHeight;
            GetCaptureArea(out offsetX, out offsetY, out captureWidth, out captureHeight);

            int scaleWidth, scaleHeight;
            GetScaleSize(out scaleWidth, out scaleHeight);

            int frameRate = GetEncodingFrameRate();

	        string connUrl = url;

	        string machineName = GetMachineName();

            int useBackchannel = Properties.Settings.Default.UseBackchannel ? 1 : 0;
            int useHardwareAcceleration = VenderConfig.UseHardwareAcceleration ? 1 : 0;

            senderContext = SenderEngineInterop.StartSender(offsetX, offsetY, captureWidth, captureHeight, scaleWidth, scaleHeight, frameRate,
                    (int)(100.0 * MultiScreen.MagnificationRatio), useBackchannel, connUrl, machineName, useHardwareAcceleration);
	        if (senderContext != IntPtr.Zero)
	        {
                connectionCallbackInstance = new SenderEngineInterop.ConnectionCallback(ProcessConnectionCallback);
                SenderEngineInterop.SetConnectionCallback(senderContext, connectionCallbackInstance, IntPtr.Zero);

                errorCallbackInstance = new SenderEngineInterop.ErrorCallback(ProcessErrorCallback);
                SenderEngineInterop.SetErrorCallback(senderContext, errorCallbackInstance, IntPtr.Zero);

                pauseResumeCallbackInstance = new SenderEngineInterop.PauseResumeCallback(ProcessPauseResumeCallback);
                SenderEngineInterop.SetPauseResumeCallback(senderContext, pauseResumeCallbackInstance, IntPtr.Zero);

                backChannelDataCallbackInstance = new SenderEngineInterop.BackChannelDataCallback(ProcessBackChannelData);
                SenderEngineInterop.SetBackChannelCallback(senderContext, backChannelDataCallbackInstance, IntPtr.Zero);

                windowStateCallbackInstance = new SenderEngineInterop.WindowStateCallback(ProcessWindowState);
                SenderEngineInterop.SetWindowStateCallback(senderContext, windowStateCallbackInstance, IntPtr.Zero);

                fileAvailableCallbackInstance = new SenderEngineInterop.FileAvailableCallback(ProcessFileAvailable);
                SenderEngineInterop.SetFileAvailableCallback(senderContext, fileAvailableCallbackInstance, IntPtr.Zero);

                transferProgressCallbackInstance = new SenderEngineInterop.TransferProgressCallback(ProcessTransferProgress);
                SenderEngineInterop.SetTransferProgressCallback(senderContext, transferProgressCallbackInstance, IntPtr.Zero);

                transferClipboardCallbackInstance = new SenderEngineInterop.TransferClipboardCallback(ProcessTransferClipboard);
                SenderEngineInterop.SetTransferClipboardCallback(senderContext, transferClipboardCallbackInstance, IntPtr.Zero);

                transferErrorCallbackInstance = new SenderEngineInterop.TransferErrorCallback(ProcessTransferError);
                SenderEngineInterop.SetTransferErrorCallback(senderContext, transferErrorCallbackInstance, IntPtr.Zero);

                pinRequestCallbackInstance = new SenderEngineInterop.PinRequestCallback(ProcessPinRequest);
                SenderEngineInterop.SetPinRequestCallback(senderContext, pinRequestCallbackInstance, IntPtr.Zero);

                // 送信開始時にサウンドカード出力をミュートする
                MuteMasterVolume();
            }
        }

        /// <summary>
        /// Unregisters every callback before StopSender so the engine holds no managed delegate
        /// afterwards, then clears the handle and restores the mute state saved at start. With no
        /// session it does nothing, so callers invoke it before starting a new session without
        /// checking.
        /// </summary>
        public void StopService()
        {
            if (senderContext != IntPtr.Zero)
            {
                SenderEngineInterop.SetConnectionCallback(senderContext, null, IntPtr.Zero);
                SenderEngineInterop.SetErrorCallback(senderContext, null, IntPtr.Zero);
                SenderEngineInterop.SetPauseResumeCallback(senderContext, null, IntPtr.Zero);
                SenderEngineInterop.SetBackChannelCallback(senderContext, null, IntPtr.Zero);
                SenderEngineInterop.SetWindowStateCallback(senderContext, null, IntPtr.Zero);
                SenderEngineInterop.SetFileAvailableCallback(senderContext, null, IntPtr.Zero);
                SenderEngineInterop.SetTransferProgressCallback(senderContext, null, IntPtr.Zero);
                SenderEngineInterop.SetTransferClipboardCallback(senderContext, null, IntPtr.Zero);
                SenderEngineInterop.SetTransferErrorCallback(senderContext, null, IntPtr.Zero);
                SenderEngineInterop.SetPinRequestCallback(senderContext, null, IntPtr.Zero);

                SenderEngineInterop.StopSender(senderContext);

                connectionCallbackInstance = null;
                errorCallbackInstance = null;
                pauseResumeCallbackInstance = null;
                backChannelDataCallbackInstance = null;

                senderContext = IntPtr.Zero;

                // サウンドカード出力のミュート状態を戻す
                ResumeMasterVolume();
            }
        }

        /// <summary>
        /// Hands the current session handle to the shared back-channel event receiver; called when
        /// the engine reports the back-channel connection.
        /// </summary>
        public void StartBackChannel()
        {
	        // バックチャネルイベント受信サービスを開始する
            HidBackChannel.EventReceiver.Instance.Connect(this.senderContext);
        }

        public void StopBackChannel()
        {
	        // バックチャネルイベント受信サービスを停止する
            HidBackChannel.EventReceiver.Instance.Close();
        }

        /// <summary>
        /// Engine callbacks can arrive on a non-UI thread; this and most other handlers check the
        /// dispatcher and, when needed, re-post themselves with the same arguments via BeginInvoke
        /// and return, so their work runs on the UI thread. A control connection shows the local
        /// address and enters the connected state; a back-channel connection starts the event
        /// receiver.
        /// </summary>
        private void ProcessConnectionCallback(IntPtr context, int connType, string localAddr, IntPtr param)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new SenderEngineInterop.ConnectionCallback(ProcessConnectionCallback), context, connType, localAddr, param);
                return;
            }

            if (connType == SenderEngineInterop.CONNECTION_TYPE_CONTROL)
            {
                // トレイメニューにローカルアドレスを表示する
                NetInfoTool.ShowNetworkInterfaceInfo(localAddr);
            }

            if (connType == SenderEngineInterop.CONNECTION_TYPE_BACKCHANNEL)
            {
                StartBackChannel();
            }
            else if (connType == SenderEngineInterop.CONNECTION_TYPE_CONTROL)
            {
                ShowConnectedState();
            }
        }

        /// <summary>
        /// The error callback is removed first, on the calling thread, using the senderContext
        /// field rather than the context argument. The UI-thread part then closes the PIN window,
        /// stops the back channel and the session, and shows the error in list mode.
        /// </summary>
        private void ProcessErrorCallback(IntPtr context, int errorCode, IntPtr param)
        {
            // エラー発生後はSwitchToListModeによるコールバック再登録は行わない
            SenderEngineInterop.SetErrorCallback(senderContext, null, IntPtr.Zero);

            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new SenderEngineInterop.ErrorCallback(ProcessErrorCallback), context, errorCode, param);
                return;
            }

            // PIN入力ウインドウを閉じる処理
            ClosePinCodeWindow();

            // StopService runs before the list switch, so senderContext is already zero when
            // SwitchToListMode closes the progress window and that window's Closing handler sends
            // no cancel request.
            StopBackChannel();
            StopService();
            DisplayErrorAndSwitchToListMode(errorCode);
        }

        /// <summary>
        /// Ignored when no target exists. An engine value of 0 becomes true and any other value
        /// false, and the button changes after the default 400 ms delay.
        /// </summary>
        private void ProcessPauseResumeCallback(IntPtr context, int receiverPause, int senderPause, IntPtr param)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new SenderEngineInterop.PauseResumeCallback(ProcessPauseResumeCallback), context, receiverPause, senderPause, param);
                return;
            }

            if (!IsSending)
            {
                return;
            }

            // 受信者一覧ウインドウの一時停止状態を切り替える
            InitiatePauseButtonUpdateTimer(receiverPause == 0, senderPause == 0);
        }

        /// <summary>
        /// Runs directly on the engine's thread without dispatching. The native buffer is copied
        /// into a managed array before ReleaseBackChannelData returns it to the engine, so the copy
        /// has to come first and the event receiver only sees managed data.
        /// </summary>
        private void ProcessBackChannelData(IntPtr context, IntPtr data, int dataSize, IntPtr param)
        {
	        // 操作イベント送信用バックチャネルのコールバック
            byte[] buffer = new byte[dataSize];
            Marshal.Copy(data, buffer, 0, dataSize);
            HidBackChannel.EventReceiver.Instance.ProcessData(buffer, dataSize);
            SenderEngineInterop.ReleaseBackChannelData(senderContext, data, dataSize);
        }

        /// <summary>
        /// Forwards the receiver's window mode and window count to UpdateReceiverWindowState on the
        /// UI thread.
        /// </summary>
        private void ProcessWindowState(IntPtr context, int newState, int totalCount, IntPtr param)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new SenderEngineInterop.WindowStateCallback(ProcessWindowState), context, newState, totalCount, param);
                return;
            }

            UpdateReceiverWindowState(newState, totalCount);
        }

        private void ProcessFileAvailable(IntPtr context, string basename, int fileId, long fileSize, IntPtr param)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new SenderEngineInterop.FileAvailableCallback(ProcessFileAvailable), context, basename, fileId, fileSize, param);
                return;
            }

            UpdateAvailableFileInfo(fileId, basename, fileSize);
        }

        /// <summary>
        /// The two file names are marshalled from ANSI strings; everything is forwarded to
        /// UpdateTransferProgress on the UI thread.
        /// </summary>
        private void ProcessTransferProgress(IntPtr context, int transactionId, int type, int direction, [MarshalAs(UnmanagedType.LPStr)] string basename,
            [MarshalAs(UnmanagedType.LPStr)] string filename, int contentId, long size, long progress, IntPtr param)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new SenderEngineInterop.TransferProgressCallback(ProcessTransferProgress),
                    context, transactionId, type, direction, basename, filename, contentId, size, progress, param);
                return;
            }

            UpdateTransferProgress(transactionId, type, direction, basename, filename, contentId, size, progress);
        }

        private void ProcessTransferClipboard(IntPtr context, int transactionId, int dataType, IntPtr data, int dataSize, long dataHash, IntPtr param)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new SenderEngineInterop.TransferClipboardCallback(ProcessTransferClipboard),
                    context, transactionId, dataType, data, dataSize, dataHash, param);
                return;
            }
        }

        private void ProcessTransferError(IntPtr context, int transactionId, int error, IntPtr param)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new SenderEngineInterop.TransferErrorCallback(ProcessTransferError),
                    context, transactionId, error, param);
                return;
            }

            UpdateTransferError(transactionId, error);
        }

        /// <summary>
        /// Non-zero engine flags become true; the PIN length is passed through to the PIN window
        /// unchanged.
        /// </summary>
        private void ProcessPinRequest(IntPtr context, int retryFlag, int legacyFlag, int pinLength, IntPtr param)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new SenderEngineInterop.PinRequestCallback(ProcessPinRequest),
                    context, retryFlag, legacyFlag, pinLength, param);
                return;
            }

            ShowPinCodeWindow(retryFlag != 0, legacyFlag != 0, pinLength);
        }

        /// <summary>
        /// The first PIN request of a session creates the window with the target's name, sender
        /// name, legacy mode and expected length; later requests while it is open only show a
        /// mismatch when retryFlag is set. In non-tray mode the window is modal, so ShowDialog
        /// blocks here until it closes, and it is at least as large as this window.
        /// </summary>
        private void ShowPinCodeWindow(bool retryFlag, bool legacyFlag, int pinLength)
        {
            // 手動接続ウインドウを閉じる処理
            CloseManualConnectWindow();

            if (pinCodeWindow == null)
            {
                pinCodeWindow = new PinCodeWindow()
                {
                    MonitorBound = GetMonitorBound(),
	                TargetName = (targetReceiver != null) ? targetReceiver.Name : "",
	                SenderName = GetMachineName(),
	                LegacyMode = legacyFlag,
	                TargetLength = pinLength,
                    Owner = this,
                };

                if (!VenderConfig.UseTrayIcon)
                {
                    pinCodeWindow.Width = Math.Max(this.Width, pinCodeWindow.Width);
                    pinCodeWindow.Height = Math.Max(this.Height, pinCodeWindow.Height);
                }

                // Cancel, or a submission after the session has ended, closes the dialog, stops
                // the session and returns to the list; during Window_Closing all of that is
                // skipped. Otherwise the entered PIN is sent to the engine.
                pinCodeWindow.PinCodeEntered += (s, a) =>
                {
                    if (a.Canceled || senderContext == IntPtr.Zero)
                    {
                        if (!windowClosing)
                        {
                            try { pinCodeWindow?.Close(); } catch (Exception)
                            {
                            }

                            StopService();

                            // 手動接続ウインドウを閉じる処理
                            //（PIN入力ウインドウが手動接続ウインドウを重ねている場合のみ処理する、
                            //PIN入力ウインドウを開く前に手動接続ウインドウは閉じている）
                            try { CloseManualConnectWindow(); } catch(Exception)
                            {
                            }
                            // ShowWithAnimation only follows if the window was in the small
                            // layout, because MakeWindowTall returns early otherwise.
                            SwitchToListMode(0, true);
                        }
                    }
	                else
	                {
                        SenderEngineInterop.SendPinCode(senderContext, a.PinCode);
	                }
                };
                pinCodeWindow.Closed += (s, a) =>
                {
                    pinCodeWindow = null;
                };

                if (VenderConfig.UseTrayIcon)
                {
                    pinCodeWindow.Show();
                }
                else
                {
                    pinCodeWindow.ShowDialog();
                }
                return;
            }

            if (retryFlag)
            {
                pinCodeWindow.DisplayPinMismatch();
            }
        }

        /// <summary>
        /// Closing fires the Closed handler that sets pinCodeWindow to null, so the field is not
        /// cleared here.
        /// </summary>
        private void ClosePinCodeWindow()
        {
            if (pinCodeWindow != null)
            {
                pinCodeWindow.Close();
            }
        }

        /// <summary>
        /// On a resolution or layout change a visible window is repositioned and hidden, and a
        /// running session's capture area is recomputed from the new screen bounds.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, System.EventArgs e)
        {
            if (this.IsVisible)
            {
                UpdateWindowPosition();
                this.Hide();
            }
            ResetSendingStream();
        }

        /// <summary>
        /// Sends the current capture area, scaling, frame rate and magnification to a running
        /// session without starting a new one, picking up a new resolution, magnification or
        /// quality setting; does nothing without a session.
        /// </summary>
        private void ResetSendingStream()
        {
            if (senderContext == IntPtr.Zero)
            {
                return;
            }

            int offsetX, offsetY, captureWidth, captureHeight;
            GetCaptureArea(out offsetX, out offsetY, out captureWidth, out captureHeight);

            int scaleWidth, scaleHeight;
            GetScaleSize(out scaleWidth, out scaleHeight);

            int frameRate = GetEncodingFrameRate();
            int useHardwareAcceleration = VenderConfig.UseHardwareAcceleration ? 1 : 0;

            SenderEngineInterop.ResetSenderVideo(senderContext, offsetX, offsetY, captureWidth, captureHeight, scaleWidth, scaleHeight, frameRate,
                (int)(100.0 * MultiScreen.MagnificationRatio), useHardwareAcceleration);
        }

        /// <summary>
        /// Locking the workstation asks the engine to disconnect; other session-switch reasons are
        /// ignored.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock)
            {
                if (senderContext != IntPtr.Zero)
                {
                    SenderEngineInterop.RequestDisconnect(senderContext);
                }
            }
        }

        private void ManualConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (manualConnectWindow == null)
            {
                manualConnectWindow = new ManualConnectWindow()
                {
                    MonitorBound = GetMonitorBound(),
                    SenderName = GetMachineName(),
                    Owner = this,
                };

                if (!VenderConfig.UseTrayIcon)
                {
                    manualConnectWindow.Width = Math.Max(this.Width, manualConnectWindow.Width);
                    manualConnectWindow.Height = Math.Max(this.Height, manualConnectWindow.Height);
                }

                manualConnectWindow.OnConnectionRequest = (s, ip) =>
                {
                    StopService();

                    string ipStr;
                    int port;
                    if (ExtraceIpAndPort(ip, out ipStr, out port))
                    {
                        SsdpReceiverDev dev = new SsdpReceiverDev("MANUAL", ip, String.Format("conntcp://{0}:{1}", ipStr, port), false);
                        this.InitiateConnection(dev);
                    }
                };
                manualConnectWindow.Closing += ManualConnectWindow_Closing;
                manualConnectWindow.Closed += (w, a) =>
                {
                    manualConnectWindow = null;
                };
            }

            if (VenderConfig.UseTrayIcon)
            {
                manualConnectWindow.Show();
            }
            else
            {
                manualConnectWindow.ShowDialog();
            }
        }

        /// <summary>
        /// A user-initiated close of the dialog brings this window up at once (duration 0);
        /// CloseManualConnectWindow detaches this handler first, so closing from code does not.
        /// </summary>
        private void ManualConnectWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ShowWithAnimation(0);
        }

        private void CloseManualConnectWindow()
        {
            if (manualConnectWindow == null)
            {
                return;
            }
            manualConnectWindow.Closing -= ManualConnectWindow_Closing;
            manualConnectWindow.Close();
        }

        /// <summary>
        /// Splits at the last colon. Example: "myhost:8000" gives "myhost" and 8000; "myhost" has
        /// no colon and gives port 9500 with true; "myhost:abc" fails int.Parse and returns false
        /// with the whole text and port 0.
        /// </summary>
        private bool ExtraceIpAndPort(string ipStr, out string ip, out int port)
        {
            int index = ipStr.LastIndexOf(':');
            if (index == -1)
            {
                ip = ipStr;
                port = 9500;
                return true;
            }

            try
            {
                ip = ipStr.Substring(0, index);
                port = int.Parse(ipStr.Substring(index + 1));
                return true;
            }
            catch (Exception)
            {
                ip = ipStr;
                port = 0;
		        return false;
            }
        }

	    void SaveManualConnectionIpToSetting(string url)
	    {
		    if (string.IsNullOrWhiteSpace(url))
            {
			    return;
            }

            string ipStr;
		    int port;

            string schemeRemoved = "conntcp://";
            if (url.StartsWith(schemeRemoved))
            {
                url = url.Substring(schemeRemoved.Length);
            }

		    if (!ExtraceIpAndPort(url, out ipStr, out port))
		    {
			    return;
		    }

		    if (port != 9500)
            {
                ipStr = String.Format("{0}:{1}", ipStr, port);
            }
		    Properties.Settings.Default.LastManualIp = ipStr;
		    Properties.Settings.Default.Save();
	    }

        /// <summary>
        /// Opens settings with fromMain true, so closing them does not slide this window in.
        /// </summary>
        public void DisplaySetting()
        {
            ShowSettingWindow(true);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingWindow();
        }

        /// <summary>
        /// A request while a settings window is open is ignored. Values are saved in
        /// SettingWindow_Closing, and unless opened through DisplaySetting this window slides back
        /// in after the dialog has closed.
        /// </summary>
        private void ShowSettingWindow(bool fromMain = false)
        {
            if (settingWindow != null)
            {
                return;
            }

            settingWindow = new SettingWindow()
            {
                MonitorBound = GetMonitorBound(),
                Owner = this,
            };

            if (!VenderConfig.UseTrayIcon)
            {
                settingWindow.Width = Math.Max(this.Width, settingWindow.Width);
                settingWindow.Height = Math.Max(this.Height, settingWindow.Height);
            }

            settingWindow.Closing += SettingWindow_Closing;
            settingWindow.Closed += (s, a) =>
            {
                settingWindow = null;

	            if (!fromMain)
                {
	                this.ShowWithAnimation(0);
	            }
            };

            if (VenderConfig.UseTrayIcon)
            {
                settingWindow.Show();
            }
            else
            {
                settingWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Saves the typed name and quality index only when they differ from the stored values. A
        /// name equal to the OS machine name is stored as empty, so typing exactly the computer
        /// name leaves the setting empty and GetMachineName falls back. A name change recolours the
        /// window and renames the running session; a quality change resets the video stream.
        /// </summary>
        private void SettingWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var w = sender as SettingWindow;

            string machineName = w.NameTextBox.Text;
            if (machineName == Environment.MachineName)
            {
                machineName = "";
            }

            bool updateNameFlag = (Properties.Settings.Default.MachineName != machineName);
            if (updateNameFlag)
            {
                Properties.Settings.Default.MachineName = machineName;
                Properties.Settings.Default.Save();
            }

            int quality = w.QualityComboBox.SelectedIndex;

            bool updateQualityFlag = (Properties.Settings.Default.SendQuality != quality);
            if (updateQualityFlag)
            {
                Properties.Settings.Default.SendQuality = quality;
                Properties.Settings.Default.Save();
            }

            if (updateNameFlag)
            {
                UpdateCaptionColor();

                if (senderContext != IntPtr.Zero)
                {
                    SenderEngineInterop.ChangeSenderMachineName(senderContext, GetMachineName());
                }
            }

            if (updateQualityFlag)
            {
                if (senderContext != IntPtr.Zero)
                {
                    ResetSendingStream();
                }
            }
        }

        /// <summary>
        /// Derives one colour from the effective machine name and paints the caption bar and the
        /// sending-mode buttons with it, so senders with different names get distinct-looking
        /// windows.
        /// </summary>
        private void UpdateCaptionColor()
        {
	        var machineName = GetMachineName();

	        var color = SenderColor.GetColor(machineName);
	        this.CaptionBar.Background = new System.Windows.Media.SolidColorBrush(color);

	        this.PauseButton.Background = new System.Windows.Media.SolidColorBrush(color);
	        this.StopButton.Background = new System.Windows.Media.SolidColorBrush(color);

	        this.WinCtrlButton.Background = new System.Windows.Media.SolidColorBrush(color);

	        this.UploadButton.Background = new System.Windows.Media.SolidColorBrush(color);
	        this.DownloadButton.Background = new System.Windows.Media.SolidColorBrush(color);

	        this.InputCtrlButton.Foreground = new System.Windows.Media.SolidColorBrush(color);
	        this.InputCtrlButton.Background = new System.Windows.Media.SolidColorBrush(color);
        }

        /// <summary>
        /// Prevents sleep at once and then every 30 seconds; any earlier timer is stopped first, so
        /// only one runs.
        /// </summary>
        private void StartWakeUpTimer()
        {
	        StopWakeUpTimer();

            wakeupTimer = new DispatcherTimer();
            wakeupTimer.Interval = TimeSpan.FromSeconds(30);
            wakeupTimer.Tick += (s, a) =>
            {
                // スリープ抑制を行う
                WakeUpTool.PreventSleep();
            };
            wakeupTimer.Start();

	        // スリープ抑制を行う
	        WakeUpTool.PreventSleep();
        }

        /// <summary>
        /// EnableSleep is called even when no timer was running, so list mode and window close
        /// always lift sleep prevention.
        /// </summary>
        private void StopWakeUpTimer()
        {
	        if (wakeupTimer != null)
	        {
		        wakeupTimer.Stop();
		        wakeupTimer = null;
	        }

	        // スリープ抑制を解除する
	        WakeUpTool.EnableSleep();
        }

        /// <summary>
        /// The prior state is saved and the output muted only when GetVolumeMute returns 0;
        /// otherwise nothing changes and originalMuteState keeps its earlier value.
        /// </summary>
        private void MuteMasterVolume()
        {
            bool muteFlag;
            if (SenderEngineInterop.GetVolumeMute(out muteFlag) == 0)
            {
                originalMuteState = muteFlag;
                SenderEngineInterop.SetVolumeMute(true);
            }
        }

        /// <summary>
        /// Restores originalMuteState unless the output is now unmuted while it was muted before
        /// the session, in which case the unmuted state is kept. Examples: saved unmuted and now
        /// muted becomes unmuted; saved muted and now unmuted stays unmuted. When reading the state
        /// fails the saved state is applied anyway.
        /// </summary>
        private void ResumeMasterVolume()
        {
            if (SenderEngineInterop.GetVolumeMute(out var muteFlag) == 0)
            {
                // ミュート解除状態で元がミュートだった場合以外はミュート設定を元に戻す
                if (muteFlag || !originalMuteState)
                {
                    SenderEngineInterop.SetVolumeMute(originalMuteState);
                }
            }
            else
            {
                // ミュートフラグ取得でエラーが発生した場合も設定を戻す
                SenderEngineInterop.SetVolumeMute(originalMuteState);
            }
        }

	    /// <summary>
	    /// File offered by the receiver for download, as reported by the file-available callback.
	    /// </summary>
	    private class AvailableFileInfo
	    {
		    public int fileId;
		    public string basename;
		    public long fileSize;
            public AvailableFileInfo(int id, string bn, long fs)
            {
			    fileId = id;
			    basename = bn;
			    fileSize = fs;
            }
	    }

	    /// <summary>
	    /// The one file transfer being tracked; canceled records that a cancel request was already
	    /// sent, so the progress window's Closing handler does not send a second one.
	    /// </summary>
	    private class FileTransferProgressInfo
	    {
		    public int transactionId;
		    public int direction;
		    public int fileId;
		    public string filename;
		    public long fileSize;
            public long progress;
            public bool canceled;
		    public FileTransferProgressInfo(int i, int d, int f, string n, long s, long p)
		    {
			    transactionId = i;
			    direction = d;
			    fileId = f;
			    filename = n;
			    fileSize = s;
			    progress = p;
		    }
	    }

        /// <summary>
        /// Marks file transfer as usable and keeps the offer only when it has a non-zero id, a
        /// non-blank name and a positive size; otherwise any earlier offer is dropped, which
        /// disables the download button.
        /// </summary>
        private void UpdateAvailableFileInfo(int fileId, string basename, long fileSize)
        {
		    canTransferFile = true;

		    if (fileId != 0 && !string.IsNullOrWhiteSpace(basename) && fileSize > 0)
		    {
			    availableFile = new AvailableFileInfo(fileId, basename, fileSize);
		    }
		    else
		    {
			    availableFile = null;
		    }

		    UpdateTransferButtonState();
        }

        /// <summary>
        /// Only file transfers are handled. A new transactionId starts a fresh record, and a
        /// transfer counts as finished once progress reaches the size: size 1000 with progress 1000
        /// completes, and size 0 completes at the first report. On completion the record is cleared
        /// before the progress window closes, so its Closing handler sends no cancel, and a
        /// completion window opens with the folder for downloads.
        /// </summary>
        private void UpdateTransferProgress(int transactionId, int type, int direction, string basename, string filename, int contentId, long size, long progress)
        {
		    if (type != SenderEngineInterop.TRANSFER_TYPE_FILE)
		    {
			    return;
		    }

		    if (transferInfo == null || transferInfo.transactionId != transactionId)
		    {
			    transferInfo = new FileTransferProgressInfo(transactionId, direction, contentId, basename, size, progress);
		    }
		    transferInfo.progress = progress;

		    if (transferInfo.fileSize <= transferInfo.progress)
		    {
                // 転送が完了した場合
                string formatStr = (direction == SenderEngineInterop.TRANSFER_DIR_SEND) ?
                    Properties.Resources.Transfer_UploadCompleteMessage : Properties.Resources.Transfer_DownloadCompleteMessage;
                string captionStr = (direction == SenderEngineInterop.TRANSFER_DIR_SEND) ?
                    Properties.Resources.Transfer_UploadComplete : Properties.Resources.Transfer_DownloadComplete;
                string message = String.Format(formatStr, basename);

			    string path = "";
			    if (direction == SenderEngineInterop.TRANSFER_DIR_RECEIVE)
			    {
				    path = Path.GetDirectoryName(filename);
			    }

			    // 転送完了時に転送進捗表示を終了する
                transferInfo = null;
                CloseTransferProgressWindow();

                // アップロード完了・ダウンロード完了ウインドウを開く
                TransferCompleteWindow.Show(message, captionStr, path);

			    UpdateTransferButtonState();
            }
            else
            {
                // 転送が継続しているとき
                // クリップボードやファイル転送完了後のキャンセル処理で転送完了通知、続いて転送中通知を行うことがあるためこの後にウインドウを閉じる
                CloseTransferCompleteWindow();

                // 転送進捗表示を更新
                if (transferProgressWindow == null)
			    {
				    transferProgressWindow = new TransferProgressWindow();
				    transferProgressWindow.CancelButton.Click += ProgressCancelButton_Click;
				    transferProgressWindow.Closing += TransferProgressWindow_Closing;
				    transferProgressWindow.Show();
			    }

			    if (transferProgressWindow != null)
			    {
				    transferProgressWindow.UpdateProgress(transactionId, direction, basename, size, progress);
			    }
		    }
        }

        /// <summary>
        /// Closing the progress window while a record exists and no cancel was sent requests
        /// cancellation; the field is cleared either way, so UpdateTransferProgress opens a new
        /// window if progress keeps arriving.
        /// </summary>
        private void TransferProgressWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
		    if (transferInfo != null && !transferInfo.canceled && senderContext != IntPtr.Zero)
		    {
			    // ウインドウの×ボタンやAlt+F4操作により転送キャンセルを行った場合
			    SenderEngineInterop.RequestCancelTransfer(senderContext, transferInfo.transactionId);
                transferInfo.canceled = true;
            }
		    transferProgressWindow = null;
        }

        /// <summary>
        /// Sends the cancel request and marks the record, so the window's Closing handler does not
        /// send it again.
        /// </summary>
        private void ProgressCancelButton_Click(object sender, RoutedEventArgs e)
        {
		    if (transferInfo != null && senderContext != IntPtr.Zero)
		    {
			    // キャンセルボタンにより転送処理をキャンセルする
			    SenderEngineInterop.RequestCancelTransfer(senderContext, transferInfo.transactionId);
                transferInfo.canceled = true;
            }
        }

        private void CloseTransferProgressWindow()
        {
		    if (transferProgressWindow != null)
		    {
			    transferProgressWindow.Close();
			    transferProgressWindow = null;
		    }
        }

        private void CloseTransferCompleteWindow()
        {
            TransferCompleteWindow.CloseExistingWindow();
        }

        /// <summary>
        /// Errors for a transaction other than the tracked one only refresh the buttons. For the
        /// tracked one, -60006 picks the upload or download cancel texts and any other code the
        /// generic failure texts; while the window is closing no message is built and none is
        /// shown. The record is cleared before the progress window closes, so no cancel is
        /// requested.
        /// </summary>
        private void UpdateTransferError(int transactionId, int error)
        {
		    if (transferInfo == null || transferInfo.transactionId != transactionId)
		    {
                UpdateTransferButtonState();
                return;
		    }

            string message = "";
            string caption = "";

            // LightCastレシーバーウインドウの閉じる（×）操作以外の場合にエラー通知ウインドウを開く
            if (!windowClosing)
            {
                if (error == -60006)
                {
                    caption = (transferInfo.direction == SenderEngineInterop.TRANSFER_DIR_SEND) ? Properties.Resources.Transfer_UploadCancel : Properties.Resources.Transfer_DownloadCancel;
                    message = String.Format((transferInfo.direction == SenderEngineInterop.TRANSFER_DIR_SEND) ?
                        Properties.Resources.Transfer_UploadCancelMessage : Properties.Resources.Transfer_DownloadCancelMessage, transferInfo.filename);
                }
                else
                {
                    caption = Properties.Resources.Transfer_Fail;
                    message = String.Format(Properties.Resources.Transfer_FailMessage, transferInfo.filename);
                }
            }

            // 転送エラー時に転送進捗表示を終了する
            transferInfo = null;
            CloseTransferProgressWindow();

            // アップロード完了・ダウンロード完了ウインドウを閉じる
            CloseTransferCompleteWindow();

            // アップロードエラー・ダウンロードエラーウインドウを開く
            if (!String.IsNullOrWhiteSpace(message))
            {
                TransferCompleteWindow.Show(message, caption, "");
            }

		    UpdateTransferButtonState();
        }

        /// <summary>
        /// Does nothing until canTransferFile is set. Upload is enabled when no transfer runs;
        /// download additionally needs an offered file. Example: an offer and no transfer enable
        /// both, while a running transfer disables both.
        /// </summary>
        private void UpdateTransferButtonState()
        {
		    // 起動時に転送機能の搭載状態に応じて有効状態を切り替えるための変数
		    if (!canTransferFile)
		    {
			    return;
		    }

		    bool availableFileFlag = (availableFile != null);
		    bool transferringFlag = (transferInfo != null);

		    UploadButton.IsEnabled = !transferringFlag;
		    DownloadButton.IsEnabled = (!transferringFlag) && availableFileFlag;
        }

        private void DisableTransferButtons()
        {
		    // バックチャネルを使って転送リクエストを行い完了通知を待つまでボタンを無効化しておくために使用する
		    UploadButton.IsEnabled = false;
            DownloadButton.IsEnabled = false;
        }

        /// <summary>
        /// A zero-length file is rejected with a failure window before any engine request;
        /// otherwise both buttons stay disabled until UpdateTransferButtonState runs again, which
        /// the completion, error and file-available paths do.
        /// </summary>
        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Multiselect = false;
            var result = openFileDialog.ShowDialog();
            if (result == true)
            {
                var fInfo = new FileInfo(openFileDialog.FileName);
                if (fInfo.Length <= 0)
                {
                    string caption = Properties.Resources.Transfer_Fail;
                    string message = String.Format(Properties.Resources.Transfer_FailMessage, fInfo.Name) + Environment.NewLine + Properties.Resources.Transfer_FailEmptyFile;

                    TransferCompleteWindow.Show(message, caption, "");
                    return;
                }

                DisableTransferButtons();
                SenderEngineInterop.RequestFileSend(senderContext, openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Repeats the checks of UpdateAvailableFileInfo before requesting the offered file, and
        /// disables both buttons the same way as an upload.
        /// </summary>
        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
		    if (availableFile == null || availableFile.fileId == 0 || availableFile.fileSize <= 0)
		    {
			    return;
		    }

            DisableTransferButtons();
            SenderEngineInterop.RequestFileReceive(senderContext, availableFile.basename, availableFile.fileId, availableFile.fileSize);
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
	        this.Close();
        }

        /// <summary>
        /// Wired only in non-tray mode, where the window can be moved by its caption bar.
        /// </summary>
        private void SetupDragMove()
        {
            this.CaptionBar.MouseDown += CaptionBar_MouseDown;
            this.CaptionBar.MouseMove += CaptionBar_MouseMove;
            this.CaptionBar.MouseUp += CaptionBar_MouseUp;
        }

        /// <summary>
        /// _isMouseDown is true between a left press on the caption bar and either the release or
        /// the start of a drag; _mouseDownPoint is the press position relative to the window.
        /// </summary>
        private bool _isMouseDown = false;
        private Point _mouseDownPoint;

        private void CaptionBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _isMouseDown = true;
                _mouseDownPoint = e.GetPosition(this);
                this.CaptionBar.CaptureMouse();
            }
        }

        /// <summary>
        /// A drag starts only after the pointer moves beyond the system minimum drag distance in
        /// either direction, so a plain click on the caption bar does not call DragMove; the press
        /// state is cleared first so one press starts at most one drag.
        /// </summary>
        private void CaptionBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isMouseDown && WindowState != WindowState.Maximized)
            {
                var pos = e.GetPosition(this);

                if (Math.Abs(pos.X - this._mouseDownPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(pos.Y - this._mouseDownPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    _isMouseDown = false;

                    this.CaptionBar.ReleaseMouseCapture();
                    this.DragMove();
                }
            }
        }

        /// <summary>
        /// Ends a press that never became a drag and releases the capture taken in
        /// CaptionBar_MouseDown.
        /// </summary>
        private void CaptionBar_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isMouseDown == true)
            {
                this.CaptionBar.ReleaseMouseCapture();
                _isMouseDown = false;
            }
        }
    }
}
