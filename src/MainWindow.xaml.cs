/*
 * Runs as a hidden host window that starts logging, the tray icon and crash reporting when its
 * source is initialized, then starts the control server and SSDP receiver discovery once loaded.
 * Discovered receivers are kept in receiverDevList. Locator callbacks are marshalled onto the
 * dispatcher to update it, and after each change it is sorted by name and pushed to the list
 * window. A one-second search timer sends search requests and prunes receivers that stopped
 * answering. Power suspend tears discovery down and resume rebuilds it, while a network address
 * change clears the list and restarts discovery. Closing unhooks the system events and stops
 * timers, locator and server in turn; update checks and unhandled-exception reporting run
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

using NLog;
using NLog.Config;
using NLog.Targets;
using Backtrace;
using AutoUpdaterDotNET;

using ConnectivitySender.Tools;

namespace ConnectivitySender
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Messages forwarded from the native engine by HandleEngineLog go to engineLogger, kept
		/// apart from this class's own logger so their source shows in the output.
		/// </summary>
		private static Logger logger = LogManager.GetCurrentClassLogger();
		private static Logger engineLogger = LogManager.GetLogger("EngineLog");

		#region Variables
		/// <summary>
		/// Null until ShowListWindow creates it and again after it closes, since its Closed
		/// delegate resets it; every use checks for null first.
		/// </summary>
		private ReceiverListWindow listWindow = null;
		/// <summary>
		/// Non-null only between a successful Start in StartSsdpLocator and the next
		/// StopSsdpLocator; the search tick returns early while it is null.
		/// </summary>
		private SsdpLocator deviceLocator = null;
		/// <summary>
		/// Starting at MinValue makes the first search tick after startup send a request at once,
		/// because the elapsed time exceeds any interval; lastCleanupTime works the same way for
		/// pruning.
		/// </summary>
		private DateTime lastSsdpSearchTime = DateTime.MinValue;
		private DateTime lastCleanupTime = DateTime.MinValue;
		/// <summary>
		/// One entry per receiver Uuid. It is read and changed only on the dispatcher thread,
		/// because locator callbacks go through Dispatcher.InvokeAsync and both timers are
		/// DispatcherTimers.
		/// </summary>
		private List<SsdpReceiverDev> receiverDevList = new List<SsdpReceiverDev>();

		private System.Windows.Threading.DispatcherTimer ssdpStartTimer = null;
		/// <summary>
		/// Counts failed start attempts for the current start sequence; InitiateSsdpStartTimer
		/// resets it.
		/// </summary>
		private int ssdpStartRetryCount = 0;
		private System.Windows.Threading.DispatcherTimer ssdpSearchTimer = null;

		/// <summary>
		/// While this is Suspend, ProcessNetworkChange ignores network events, so adapters changing
		/// during sleep cannot restart discovery before resume.
		/// </summary>
		Microsoft.Win32.PowerModes currentPowerMode = Microsoft.Win32.PowerModes.Resume;

		/// <summary>
		/// Held in a field so the delegate handed to native code stays reachable for as long as the
		/// engine may call it, rather than being garbage collected.
		/// </summary>
		private SenderEngineInterop.EngineLogCallback engineLogCallback;
		/// <summary>
		/// Group 1 takes a leading date of the form yyyy-MM-dd; Split keeps captured groups, so in
		/// DeleteOldLogFiles separated[1] is that date text.
		/// </summary>
		private Regex LogFileRegex = new Regex(@"(^\d{4}-\d{2}-\d{2})(.\d{2})?");

		/// <summary>
		/// Stays null when .NET crash reporting is off or its folder could not be made; the
		/// exception handlers call it through ?. for that reason.
		/// </summary>
		private BacktraceClient backtraceClient;

		#endregion

		#region Window Method

		public MainWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// ウィンドウ初期化完了時の処理
		/// </summary>
		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			// ログ機能開始
			InitializeLogSystem();

			// タスクトレイアイコン機能開始
			InitializeTrayIcon();

			// クラッシュレポート機能開始
			StartCrashReporter();

			// The placeholders are numbered by argument position, not by order in the text: {3} is
			// the OS string and {4} the machine name.
			logger.Info("STARTING Connectivity Sender : Version='{0}' : OS='{3}' : Crash Report .NET={1} native={2} : Machine={4}",
				VersionTool.GetVersionString(),
				VenderConfig.UseDotNetCrashReport,
				VenderConfig.UseNativeCrashReport,
				Environment.OSVersion.ToString(),
				Environment.MachineName
			);
		}

		/// <summary>
		/// ウィンドウロード時の処理
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// ウィンドウをタスクバーから非表示にする
			WindowTool.HideWindowFromAltTab(this);
			// This window is never shown; the tray icon and the list window are the visible
			// interface.
			this.Hide();

			ControlServer.StartServer();
			IpAddressList.UpdateIpAddressList();

			// With a background argument the list window is still created, so it can receive
			// receiver updates, but it is not popped up.
			ShowListWindow(!IsExecutedInBackgroundMode());
			// The first start attempt comes after 10 ms; if it fails, the tick handler switches
			// the interval to 1000 ms.
			InitiateSsdpStartTimer(10);

			// These static events keep a reference to the handlers, so Window_Closing removes them
			// again.
			Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
			System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
			System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;

			// Called without notifyNoUpdate, so an automatic check shows nothing unless an update
			// exists.
			CheckForUpdate();
		}

		/// <summary>
		/// ウィンドウクローズ時の処理
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
			// Unhooked first so that no network or power handler queues discovery work while
			// teardown is running.
			Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
			System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
			System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;

			if (listWindow != null) {
				// Closing the list window runs the Closed delegate set in ShowListWindow, which
				// clears listWindow.
				listWindow.Close();
			}

			// The start timer goes first so that a pending tick cannot start a new locator after
			// StopSsdpLocator has run.
			CleanupSsdpStartTimer();
			StopSsdpLocator();
			ControlServer.StopServer();

			// The engine callback is detached last, so engine messages raised while the server and
			// locator stop are still logged.
			CleanupLogSystem();
		}

		/// <summary>
		/// 「background」引数が指定されているか
		/// </summary>
		/// <returns></returns>
		private bool IsExecutedInBackgroundMode()
		{
			bool result = false;

			// Matching is a case-sensitive substring test over every argument, including the
			// executable path, so "--background" or "/background=1" also count.
			foreach (string arg in Environment.GetCommandLineArgs()) {
				if (arg.Contains("background"))
				{
					result = true;

				}
			}

			return result;
		}

		/// <summary>
		/// 一覧ウィンドウ生成＆表示
		/// </summary>
		private void ShowListWindow(bool popupFlag = true)
		{
			// The list window is created once and reused until it closes.
			if (listWindow == null) {
				listWindow = new ReceiverListWindow();
				listWindow.MonitorName = GetMonitorName();
				// Resetting the field lets the next ShowListWindow build a fresh window. Without a
				// tray icon nothing could reopen the list, so closing it also closes this window
				// and therefore the app.
				listWindow.Closed += delegate {
					listWindow = null;
					if (!VenderConfig.UseTrayIcon) {
						Close();
					}
				};

				if (VenderConfig.UseTrayIcon) {
					// With a tray icon the window starts far off-screen, so creating it and its
					// handle shows nothing until ShowWithAnimation is called.
					listWindow.Left = -100000;
					listWindow.Top = -100000;
				}

				// The handle is made now, so that the window can own the settings window even
				// when it has not been popped up yet.
				new WindowInteropHelper(listWindow).EnsureHandle();
			}

			if (popupFlag) {
				// InvokeAsync defers the animation until the current dispatcher work, such as
				// Window_Loaded, has finished.
				Dispatcher.InvokeAsync(() =>
				{
					listWindow.ShowWithAnimation(100);
				});
			}
		}

		/// <summary>
		/// モニタ名を取得
		/// </summary>
		private string GetMonitorName()
		{
			// Falls back from the primary screen to the first screen in the list, and to an empty
			// name when no screen is reported.
			Screen scr = MultiScreen.PrimaryScreen;
			if (scr != null) {
				return scr.Name;
			}
			if (MultiScreen.AllScreens.Count() > 0) {
				return MultiScreen.AllScreens.ElementAt(0).Name;
			}

			return "";
		}

		/// <summary>
		/// 一覧ウィンドウを選択表示
		/// </summary>
		public void PopupListWindow()
		{
			// Public entry point used to bring the list to the front; it creates the window if it
			// was closed.
			ShowListWindow(true);
		}

		/// <summary>
		/// SSDP制御開始
		/// </summary>
		private bool StartSsdpLocator()
		{
			// 古い待受機能停止
			StopSsdpLocator();

			// 新しく待受開始
			deviceLocator = new SsdpLocator();
			// Both handlers are assigned before Start, so any callback Start raises already
			// reaches this window.
			deviceLocator.OnAdd = new SsdpLocatorAddEventHandler(AddSsdpDevice);
			deviceLocator.OnRemove = new SsdpLocatorRemoveEventHandler(RemoveSsdpDevice);

			// On failure the half-started locator is stopped and dropped, and the false result
			// lets SsdpStartTimer_Tick retry.
			if (deviceLocator.Start() == false) {
				deviceLocator.Stop();
				deviceLocator = null;

				return false;
			}

			// 探索要求送信タイマを生成
			InitiateSsdpSearchTimer();

			return true;
		}

		/// <summary>
		/// SSDP制御停止
		/// </summary>
		private void StopSsdpLocator()
		{
			// The search timer is stopped before the locator, so no tick runs against a locator
			// that is being stopped.
			CleanupSsdpSearchTimer();

			if (deviceLocator != null) {
				deviceLocator.Stop();
				deviceLocator = null;
			}
		}

		/// <summary>
		/// SSDP制御開始タイマ初期化
		/// </summary>
		private void InitiateSsdpStartTimer(double delay = 1000)
		{
			CleanupSsdpStartTimer();
			// Each new start sequence, whether from load, resume or a network change, gets the
			// full ten attempts.
			ssdpStartRetryCount = 0;

			ssdpStartTimer = new System.Windows.Threading.DispatcherTimer();
			ssdpStartTimer.Interval = TimeSpan.FromMilliseconds(delay);
			ssdpStartTimer.Tick += SsdpStartTimer_Tick;
			ssdpStartTimer.Start();
		}

		/// <summary>
		/// SSDP制御開始タイマ終了
		/// </summary>
		private void CleanupSsdpStartTimer()
		{
			if (ssdpStartTimer != null) {
				ssdpStartTimer.Stop();
				ssdpStartTimer = null;
			}
		}

		/// <summary>
		/// SSDP制御開始タイマ イベントハンドラ
		/// </summary>
		private void SsdpStartTimer_Tick(object sender, EventArgs e)
		{
			// A failure keeps the timer running, at the 1000 ms default from then on; after 10
			// failed ticks it gives up until the next resume or address change restarts it.
			if (StartSsdpLocator()) {
				// 制御開始成功

				// タイマ終了
				CleanupSsdpStartTimer();

			}
			else {
				// 制御開始失敗

				// ローカルIPアドレスの更新を行う
				IpAddressList.UpdateIpAddressList();
				// After the first failure the interval becomes 1000 ms whatever delay the timer
				// began with, so a 10 ms start is followed by retries at 1000 ms.
				ssdpStartTimer.Interval = TimeSpan.FromMilliseconds(1000);

				// リトライ回数をカウント
				ssdpStartRetryCount++;

				// 失敗し続けている場合はタイムアウト
				if (ssdpStartRetryCount >= 10) {
					// タイマ終了
					CleanupSsdpStartTimer();
				}
			}
		}

		/// <summary>
		/// SSDP探索要求送信タイマ初期化
		/// </summary>
		private void InitiateSsdpSearchTimer()
		{
			CleanupSsdpSearchTimer();

			ssdpSearchTimer = new System.Windows.Threading.DispatcherTimer();
			// One second is only the polling step; the real search and cleanup periods come from
			// the elapsed-time checks in the tick.
			ssdpSearchTimer.Interval = TimeSpan.FromSeconds(1);
			ssdpSearchTimer.Tick += SsdpSearchTimer_Tick;
			ssdpSearchTimer.Start();
		}

		/// <summary>
		/// SSDP探索要求送信タイマ終了
		/// </summary>
		private void CleanupSsdpSearchTimer()
		{
			if (ssdpSearchTimer != null) {
				ssdpSearchTimer.Stop();
				ssdpSearchTimer = null;
			}
		}

		/// <summary>
		/// SSDP探索要求送信タイマ イベントハンドラ
		/// </summary>
		private void SsdpSearchTimer_Tick(object sender, EventArgs e)
		{
			// 待受機能が停止されている間は行わない
			if (deviceLocator == null)
				return;

			// 探索要求送信中のフラグを取得
			bool isSearching = deviceLocator.IsSearching;

			// 検索中の表示を更新
			if (listWindow != null) {
				// The indicator mirrors the locator's IsSearching flag on every tick, so it turns
				// off once a search finishes.
				listWindow.SetSearchIndicatorState(isSearching);
			}

			// 送信間隔の設定を行う
			double searchInterval = 10000;
			// Searches are sent every 10 s normally and every 50 s while the list window reports
			// it is sending.
			if (listWindow != null && listWindow.IsSending) {
				searchInterval = 50000;
			}

			bool isSearchExecuted = false;

			// 送信中でなければ一定間隔で探索要求送信
			if (!isSearching) {
				// For example, when idle with the last search 12 s ago, a request goes out; while
				// sending with the last search 30 s ago, it is skipped.
				if ((DateTime.Now - lastSsdpSearchTime).TotalMilliseconds >= searchInterval) {
					// 探索要求送信
					lastSsdpSearchTime = DateTime.Now;
					deviceLocator.SearchDevice();
					if (listWindow != null) {
						// The indicator is set right away instead of waiting for the next tick to
						// read IsSearching.
						listWindow.SetSearchIndicatorState(true);
					}

					isSearchExecuted = true;
				}
			}

			// Cleanup never runs in the same tick as a search; it waits for a later tick where no
			// request was sent.
			if (!isSearchExecuted) {
				// 定期的にレシーバの一覧をクリーンアップ
				if ((DateTime.Now - lastCleanupTime).TotalMilliseconds >= 10000) {
					lastCleanupTime = DateTime.Now;

					// A receiver is dropped after three missed search periods, capped at 120 s:
					// 30000 ms when idle, and min(120000, 150000) = 120000 ms while sending.
					CleanupNotRespondingReceivers(Math.Min(120000, searchInterval * 3));
				}
			}
		}

		/// <summary>
		/// SSDPレシーバ検出時イベントハンドラ
		/// </summary>
		private void AddSsdpDevice(SsdpLocator sender, SsdpReceiverDev dev)
		{
			if (dev == null)
				return;

			Dispatcher.InvokeAsync(() =>
			{
				// 更新
				int oldIndex = receiverDevList.FindIndex(a => a.Uuid == dev.Uuid);
				if (oldIndex >= 0) {
					receiverDevList[oldIndex] = dev;
				}
				else {    // 追加
					receiverDevList.Add(dev);
				}

				// 最終更新時刻の記録
				dev.LastUpdateTime = DateTime.Now;

				// 一覧を更新
				UpdateDeviceList();
			});
		}

		/// <summary>
		/// SSDPレシーバ消失時イベントハンドラ
		/// </summary>
		private void RemoveSsdpDevice(SsdpLocator sender, string uuid)
		{
			Dispatcher.InvokeAsync(() =>
			{
				// 削除
				int oldIndex = receiverDevList.FindIndex(a => a.Uuid == uuid);
				// An unknown Uuid is ignored and the list window is not refreshed.
				if (oldIndex >= 0) {
					receiverDevList.RemoveAt(oldIndex);

					// 一覧を更新
					UpdateDeviceList();
				}
			});
		}

		/// <summary>
		/// 長期間応答無しのレシーバを削除する
		/// </summary>
		private void CleanupNotRespondingReceivers(double targetInterval)
		{
			// 対象となるリストを作成
			var now = DateTime.Now;
			// Matches are collected first because removing from receiverDevList inside its own
			// foreach would throw.
			var removeList = new List<SsdpReceiverDev>();

			foreach (var item in receiverDevList) {
				// The test is strictly greater, so a receiver silent for exactly targetInterval is
				// kept until the next cleanup.
				if ((now - item.LastUpdateTime).TotalMilliseconds > targetInterval) {
					removeList.Add(item);
				}
			}

			// 対象となる項目を削除
			if (removeList.Count > 0) {
				foreach (var item in removeList) {
					receiverDevList.Remove(item);
				}

				// 一覧を更新
				UpdateDeviceList();
			}
		}

		/// <summary>
		/// SSDPレシーバ一覧の更新
		/// </summary>
		private void UpdateDeviceList()
		{
			// ソート
			receiverDevList.Sort((x, y) => x.Name.CompareTo(y.Name));

			// ダイアログの一覧を更新
			if (listWindow != null) {
				listWindow.UpdateReceiverList(receiverDevList);
			}
		}

		/// <summary>
		/// タスクトレイアイコン初期化
		/// </summary>
		private void InitializeTrayIcon()
		{
			if (VenderConfig.UseTrayIcon) {
				TbIcon.Visibility = Visibility.Visible;
				// A left click runs ShowListWindowCommand with this window as its parameter;
				// NoLeftClickDelay makes it react to a single click without waiting for a possible
				// double click.
				TbIcon.LeftClickCommand = new ShowListWindowCommand();
				TbIcon.LeftClickCommandParameter = this;
				TbIcon.NoLeftClickDelay = true;
			}
			else {
				TbIcon.Visibility = Visibility.Collapsed;
			}
		}

		private void CfgMenu_Click(object sender, RoutedEventArgs e)
		{
			if (listWindow != null) {
				// Settings are shown through the list window, which is why ShowListWindow creates
				// its handle before the list is ever popped up.
				listWindow.DisplaySetting();
			}
		}

		private void QuitMenu_Click(object sender, RoutedEventArgs e)
		{
			if (listWindow != null) {
				// The list closes first, then this window, whose Window_Closing does the remaining
				// cleanup.
				listWindow.Close();
			}

			Close();
		}

		/// <summary>
		/// 一覧ウィンドウを表示するコマンドクラス（タスクトレイアイコン用）
		/// </summary>
		private class ShowListWindowCommand : System.Windows.Input.ICommand
		{
			public event EventHandler CanExecuteChanged;

			public bool CanExecute(object parameter)
			{
				return true;
			}

			/// <summary>
			/// The parameter is the MainWindow set as LeftClickCommandParameter in
			/// InitializeTrayIcon.
			/// </summary>
			public void Execute(object parameter)
			{
				(parameter as MainWindow).ShowListWindow(true);
			}
		}

		/// <summary>
		/// 電源モード変更イベントハンドラ
		/// </summary>
		void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
		{
			// SystemEvents raises this on another thread; marshalling to the dispatcher keeps all
			// discovery state on the UI thread.
			this.Dispatcher.InvokeAsync(() =>
			{
				ProcessPowerModeChange(e.Mode);
			});
		}

		/// <summary>
		/// 電源モード変更処理
		/// </summary>
		private void ProcessPowerModeChange(Microsoft.Win32.PowerModes power)
		{
			// Only Suspend and Resume are acted on; other power modes leave everything as it is.
			if (power == Microsoft.Win32.PowerModes.Suspend) {
				// スリープ開始時
				if (listWindow != null) {
					listWindow.Close();
				}

				// Discovery stops and the list is emptied, so receivers seen before sleep do not
				// reappear as stale entries after resume.
				StopSsdpLocator();

				receiverDevList.Clear();

				currentPowerMode = Microsoft.Win32.PowerModes.Suspend;
			}
			else if (power == Microsoft.Win32.PowerModes.Resume) {
				// スリープ復帰時

				// ローカルIPアドレスの更新を行う
				IpAddressList.UpdateIpAddressList();
				// The list window was closed on suspend, so it is rebuilt here without popping up.
				ShowListWindow(false);
				// Discovery restarts after 1000 ms and, if starting fails, retries through the
				// start timer as at load.
				InitiateSsdpStartTimer(1000);

				currentPowerMode = Microsoft.Win32.PowerModes.Resume;
			}
		}

		/// <summary>
		/// ネットワーク可用性変更イベントハンドラ
		/// </summary>
		void NetworkChange_NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
		{
			// Availability and address changes both lead to ProcessNetworkChange.
			this.Dispatcher.InvokeAsync(() =>
			{
				ProcessNetworkChange();
			});
		}

		/// <summary>
		/// ネットワークアドレス変更イベントハンドラ
		/// </summary>
		void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
		{
			this.Dispatcher.InvokeAsync(() =>
			{
				ProcessNetworkChange();
			});
		}

		private void ProcessNetworkChange()
		{
			if (currentPowerMode == Microsoft.Win32.PowerModes.Suspend) {
				return;
			}

			// ローカルIPアドレスの更新を行う
			if (IpAddressList.UpdateIpAddressList() == false) {
				// アドレス変更がなければ処理を行わない
				return;
			}

			// The address count is read here, before discovery is stopped, and decides below
			// whether to restart.
			int ipAddrCount = IpAddressList.GetIpAddressList().Count;

			StopSsdpLocator();

			// Receivers found on the previous network are cleared and the window is told at once,
			// including turning the search indicator off.
			receiverDevList.Clear();
			if (listWindow != null) {
				listWindow.UpdateReceiverList(receiverDevList);
				listWindow.SetSearchIndicatorState(false);
			}

			// With no local addresses, discovery stays stopped until a later network change or a
			// resume.
			if (ipAddrCount > 0) {
				InitiateSsdpStartTimer(1000);
			}
		}

		/// <summary>
		/// Assemblyの名前を取得する
		/// </summary>
		private string GetAssemblyName()
		{
			return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
		}

		#endregion

		#region Log System

		/// <summary>
		/// ログ機能開始
		/// </summary>
		private void InitializeLogSystem()
		{
			// 古いログを削除
			DeleteOldLogFiles();

			// エンジンからのログコールバック設定
			engineLogCallback = new SenderEngineInterop.EngineLogCallback(HandleEngineLog);
			// The engine calls HandleEngineLog with the IntPtr.Zero given here as its param
			// argument.
			SenderEngineInterop.SetLogCallback(engineLogCallback, IntPtr.Zero);

			// ロガー初期化
			ConfigEngineLogger();
		}

		private void CleanupLogSystem()
		{
			// Clears the callback registered in InitializeLogSystem.
			SenderEngineInterop.SetLogCallback(null, IntPtr.Zero);
		}

		/// <summary>
		/// エンジンからのログを処理
		/// </summary>
		private void HandleEngineLog(int level, IntPtr buffer, int bufferSize, IntPtr param)
		{
			// bufferSize is a byte count; the bytes are copied out of native memory and decoded as
			// UTF-8.
			if (buffer == IntPtr.Zero || bufferSize <= 0) {
				return;
			}

			Byte[] bufferToBytes = new byte[bufferSize];
			Marshal.Copy(buffer, bufferToBytes, 0, bufferSize);
			string text = Encoding.UTF8.GetString(bufferToBytes);

			// Engine levels 0 to 5 map from Fatal down to Trace; any other value leaves the level
			// at Off.
			NLog.LogLevel logLevel = NLog.LogLevel.Off;
			switch(level){
				case 0:
				logLevel = NLog.LogLevel.Fatal;
				break;
				case 1:
				logLevel = NLog.LogLevel.Error;
				break;
				case 2:
				logLevel = NLog.LogLevel.Warn;
				break;
				case 3:
				logLevel = NLog.LogLevel.Info;
				break;
				case 4:
				logLevel = NLog.LogLevel.Debug;
				break;
				case 5:
				logLevel = NLog.LogLevel.Trace;
				break;
			}
			engineLogger.Log(logLevel, text);
		}

		/// <summary>
		/// ログフォルダの格納先を取得する
		/// </summary>
		private string GetLogFolderPath()
		{
			string rootPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string dirName = GetAssemblyName();
			// Gives LocalApplicationData, then the assembly name, then logs; the rotating file log
			// and old-log deletion both use this folder.
			return System.IO.Path.Combine(rootPath, dirName, "logs");
		}

		/// <summary>
		/// デフォルトのログファイルのパスを取得する
		/// </summary>
		private string GetDefaultLogFilePath()
		{
			return System.IO.Path.Combine(GetLogFolderPath(), "Sender.log");
		}

		/// <summary>
		/// ロガーを初期化する
		/// </summary>
		private void ConfigEngineLogger()
		{
			NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();

			// 標準ログ
			var fileTarget = new NLog.Targets.FileTarget();
			fileTarget.Name = "fileTarget";
			fileTarget.FileName = NLog.Layouts.Layout.FromString(GetDefaultLogFilePath());
			// pad:padding=-5 left-aligns the level in five columns, so INFO is followed by one
			// space.
			fileTarget.Layout = NLog.Layouts.Layout.FromString("${longdate} ${pad:padding=-5:${level:uppercase=true}} ${message}");
			fileTarget.ArchiveEvery = NLog.Targets.FileArchivePeriod.Day;
			// A new archive is started daily or once the file passes 4194304 bytes (4 × 1024 ×
			// 1024), numbered by date and sequence, with seven archives kept.
			fileTarget.ArchiveAboveSize = 4194304;	// 4MB
			fileTarget.ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.DateAndSequence;
			fileTarget.MaxArchiveFiles = 7;
			fileTarget.ArchiveOldFileOnStartup = false;
			fileTarget.ArchiveFileName = NLog.Layouts.Layout.FromString(System.IO.Path.Combine(GetLogFolderPath(), "Sender-{#}.log"));

			config.AddTarget(fileTarget);
			// Every logger, EngineLog included, writes Info and above to this file, whatever the
			// other targets' levels are.
			config.LoggingRules.Add(new NLog.Config.LoggingRule("*", NLog.LogLevel.Info, fileTarget));

			// デスクトップ上のログファイルへの出力指定
			if (ExtConfig.DesktopLogLevel != NLog.LogLevel.Off) {
				var desktopTarget = new NLog.Targets.FileTarget();
				desktopTarget.Name = "desktopTarget";
				// Desktop logging writes one file per day in a folder named after the assembly on
				// the user's desktop.
				desktopTarget.FileName = NLog.Layouts.Layout.FromString("${specialfolder:folder=DesktopDirectory}/" + GetAssemblyName() + "/${shortdate}.log");
				desktopTarget.Layout = NLog.Layouts.Layout.FromString("${longdate} ${uppercase:${level}} ${message}");

				config.AddTarget(desktopTarget);
				config.LoggingRules.Add(new NLog.Config.LoggingRule("*", ExtConfig.DesktopLogLevel, desktopTarget));
			}

			// コンソールへの出力指定
			if (ExtConfig.ConsoleLogLevel != NLog.LogLevel.Off) {
				var consoleTarget = new NLog.Targets.ColoredConsoleTarget();
				consoleTarget.Name = "consoleTarget";
				consoleTarget.Layout = NLog.Layouts.Layout.FromString("${longdate} ${uppercase:${level}} ${message}");

				config.AddTarget(consoleTarget);
				config.LoggingRules.Add(new NLog.Config.LoggingRule("*", ExtConfig.ConsoleLogLevel, consoleTarget));
			}

			// Graylogへの出力指定
			var graylogLevel = NLog.LogLevel.FromOrdinal(Math.Min(ExtConfig.GraylogLogLevel.Ordinal,
				VenderConfig.GraylogLogLevel.Ordinal));
			if (graylogLevel != NLog.LogLevel.Off) {
				var graylogTarget = new EasyGelf.NLog.GelfUdpTarget();
				graylogTarget.Name = "graylogTarget";
				graylogTarget.Facility = VenderConfig.GraylogFacility;
				graylogTarget.RemoteAddress = VenderConfig.GraylogHostAddress;
				// 12201 is the usual GELF UDP port.
				graylogTarget.RemotePort = 12201;
				graylogTarget.Layout = NLog.Layouts.Layout.FromString("${message}");
				// Each message carries the thread id as an extra field.
				graylogTarget.Parameters.Add(new EasyGelf.NLog.GelfTargetBase.GelfParameterInfo {
					Name = "thread",
					Layout = NLog.Layouts.Layout.FromString("${threadid}")
				});

				config.AddTarget(graylogTarget);
				config.LoggingRules.Add(new NLog.Config.LoggingRule("*", graylogLevel, graylogTarget));
			}

			// Assigning the configuration applies all targets at once, including to the static
			// loggers created before it.
			NLog.LogManager.Configuration = config;
		}

		/// <summary>
		/// ログフォルダから古いログファイルを削除する
		/// </summary>
		private void DeleteOldLogFiles()
		{
			var logFolderPath = GetLogFolderPath();
			var logFolder = new System.IO.DirectoryInfo(logFolderPath);
			if (!logFolder.Exists) {
				return;
			}

			var nowDateTime = DateTime.Now;
			// Comparing date-only values ignores the time of day. A log dated eight days before
			// today gives Days = 8 and is deleted; one seven days old is kept.
			var nowDateOnly = new DateTime(nowDateTime.Year, nowDateTime.Month, nowDateTime.Day);

			var removeLogNameList = new List<string>();

			// 手動削除対象の年月日を取得
			foreach (var logFile in logFolder.GetFiles("*.log")) {
				// ファイル名から日付を取得
				if (LogFileRegex.IsMatch(logFile.Name)) {
					// Only names that start with a date reach this point; Sender.log never
					// matches.
					String[] separated = LogFileRegex.Split(logFile.Name);
					if (separated.Count() > 1) {
						try {
							// 日付を取得
							DateTime logDateOnly = DateTime.ParseExact(separated[1], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
							// 有効期間日数を超えていたら削除対象に追加
							if ((nowDateOnly - logDateOnly).Days > 7) {
								removeLogNameList.Add(logFile.Name);
							}
						}
						catch {
							;
						}
					}
				}
			}

			// 古いログファイルを削除する
			foreach (var logName in removeLogNameList) {
				string path = System.IO.Path.Combine(GetLogFolderPath(), logName);
				// A file that cannot be deleted, for example because it is still open, is skipped
				// and tried again at the next start.
				try {
					System.IO.File.Delete(path);
				}
				catch {
					;
				}
			}
		}
		#endregion

		#region CheckForUpdate

		/// <summary>
		/// 自動更新の確認を開始する
		/// </summary>
		public void CheckForUpdate(bool notifyNoUpdate = false)
		{
			// 自動更新を利用しない場合
			if (!VenderConfig.UseAutoUpdate) {
				return;
			}

			// 32Bit/64Bitのセグメントを取得する。
			string arch = IntPtr.Size == 4 ? "x86" : "x64";

			// URLを組み立てる
			string url = string.Format("{0}{1}{2}/sender-{3}.xml",
				VenderConfig.UpdateServer,
				GetUpdateVenderString(),
				GetUpdateChannelString(),
				arch);

			// The URL is UpdateServer, then "/vendor" and "/channel" when set, then sender-x86.xml
			// or sender-x64.xml depending on whether pointers are 4 bytes; empty parts drop out.
			AutoUpdater.ShowSkipButton = false;
			AutoUpdater.ShowRemindLaterButton = false;
			// Each handler removes itself when it runs, so repeated checks do not pile up
			// subscriptions.
			if (notifyNoUpdate) {
				AutoUpdater.CheckForUpdateEvent += AutoUpdater_CheckForUpdateEvent_NotifyNoUpdate;
			}
			else {
				AutoUpdater.CheckForUpdateEvent += AutoUpdater_CheckForUpdateEvent;
			}

			logger.Info("Checking for update : {0}", url);

			AutoUpdater.Start(url);
		}

		/// <summary>
		/// 自動更新の確認実施後のコールバック
		/// </summary>
		private void AutoUpdater_CheckForUpdateEvent(UpdateInfoEventArgs args)
		{
			AutoUpdater.CheckForUpdateEvent -= AutoUpdater_CheckForUpdateEvent;
			// A null args means the check failed; the automatic check stays silent in that case
			// and when there is no update.
			if (args == null || !args.IsUpdateAvailable) {
				return;
			}

			HandleUpdateAvailable(args);
		}

		/// <summary>
		/// 自動更新の確認実施後のコールバック
		/// (更新がない場合もコールバックする)
		/// </summary>
		private void AutoUpdater_CheckForUpdateEvent_NotifyNoUpdate(UpdateInfoEventArgs args)
		{
			AutoUpdater.CheckForUpdateEvent -= AutoUpdater_CheckForUpdateEvent_NotifyNoUpdate;

			// For a check the user asked for, every outcome gets a message: failure, update
			// available, or already current.
			if (args == null) {
				HandleUpdateCheckError();
			}
			else if (args.IsUpdateAvailable) {
				HandleUpdateAvailable(args);
			}
			else {
				HandleNoUpdateAvailable(args);
			}
		}

		/// <summary>
		/// （自動更新処理向け） 更新ありの処理
		/// </summary>
		private void HandleUpdateAvailable(UpdateInfoEventArgs args)
		{
			// CurrentVersion is the version offered by the server and InstalledVersion the running
			// one; the format resource decides where each appears.
			string message = String.Format(Properties.Resources.Update_NotifyFormat,
				GetVersionString(args.CurrentVersion),
				GetVersionString(args.InstalledVersion)
			)
			+ Environment.NewLine
			+ Environment.NewLine;

			// A mandatory update offers only OK, so the dialog cannot be used to decline it.
			if (args.Mandatory) {
				message += Properties.Resources.Update_NotifyMandatory;
			}
			else {
				message += Properties.Resources.Update_NotifyOptional;
			}

			MessageBoxResult dialogResult =
				MessageBox.Show(message
				, Properties.Resources.Update_NotifyTitle
				, args.Mandatory ? MessageBoxButton.OK : MessageBoxButton.YesNo
				, MessageBoxImage.Asterisk);

			if (dialogResult == MessageBoxResult.Yes || dialogResult == MessageBoxResult.OK) {
				try {
					// A download error is shown to the user with the exception type as the dialog
					// title.
					AutoUpdater.DownloadUpdate();
				}
				catch (Exception exception) {
					MessageBox.Show(exception.Message, exception.GetType().ToString(), MessageBoxButton.OK,
						MessageBoxImage.Error);
				}
			}

		}
		private void HandleNoUpdateAvailable(UpdateInfoEventArgs args)
		{
			// 更新がない場合
			MessageBox.Show(Properties.Resources.Update_Latest
				, Properties.Resources.Update_LatestTitle
				, MessageBoxButton.OK
				, MessageBoxImage.Asterisk);
		}

		private void HandleUpdateCheckError()
		{
			// エラー
			MessageBox.Show(Properties.Resources.Update_Fail
				, Properties.Resources.Update_FailTitle
				, MessageBoxButton.OK
				, MessageBoxImage.Error);
		}

		/// <summary>
		/// バージョンを文字列にして返却する (1.2.3形式)
		/// </summary>
		private string GetVersionString(Version ver)
		{
			return string.Format("{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);
		}

		/// <summary>
		/// ベンダが指定されている場合は、フォルダを指定する文字列を返却する
		/// </summary>
		private string GetUpdateVenderString()
		{
			// ベンダを取得
			string vender = VenderConfig.UpdateVender;

			// 指定されていない場合は帰る
			if (string.IsNullOrEmpty(vender)) {
				// An unset vendor adds no path segment; a set one adds "/" followed by its name.
				return "";
			}

			// フォルダを表現する文字列を返却
			return string.Format("/{0}", vender);
		}

		/// <summary>
		/// アップデートチャネルの文字列を取得する
		/// </summary>
		private string GetUpdateChannelString()
		{
			return string.IsNullOrEmpty(ExtConfig.UpdateChannel) ? "" : string.Format("/{0}", ExtConfig.UpdateChannel);
		}

		/// <summary>
		/// クラッシュレポート機能を起動する
		/// </summary>
		private void StartCrashReporter()
		{
			// The .NET and native reporters are independent; both may be active at once.
			if (VenderConfig.UseDotNetCrashReport){
				InitializeBacktrace(VenderConfig.SendCrashReportToServer);
			}

			if (VenderConfig.UseNativeCrashReport)
			{
				string rootPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				string dirName = GetAssemblyName();
				string databasePath = System.IO.Path.Combine(rootPath, dirName, "crash");
				string handlerPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crashpad_handler.exe");
				// Native crash data goes to LocalApplicationData, the assembly name, then crash;
				// the handler executable is looked up next to the application, and the default log
				// path is passed along with them.
				SenderEngineInterop.StartCrashHandler(databasePath, handlerPath, VenderConfig.SendCrashReportToServer, GetDefaultLogFilePath());
			}
		}

		/// <summary>
		/// C#のクラッシュハンドラを初期化する
		/// </summary>
		private void InitializeBacktrace(bool reportToServer)
		{
			// クラッシュレポートの設定
			var config = new Backtrace.Model.BacktraceClientConfiguration(
				reportToServer ? new Backtrace.Model.BacktraceCredentials("https://crash-reports.example:6098", "<BACKTRACE_SUBMISSION_TOKEN>")
				: new Backtrace.Model.BacktraceCredentials("https://crash-reports.example:6098", "0")
			);
			config.ReportPerMin = 0;

			// ローカルファイルの格納先の設定
			string rootPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string dirName = GetAssemblyName();
			// .NET reports go to a dotnet subfolder below the native crash folder.
			string databasePath = System.IO.Path.Combine(rootPath, dirName, "crash", "dotnet");

			try {
				if (!System.IO.Directory.Exists(databasePath)) {
					System.IO.Directory.CreateDirectory(databasePath);
				}
			}
			catch (Exception) {
				// ディレクトリを生成できなかった場合は初期化しない
				return;
			}

			var database = new BacktraceDatabase(new Backtrace.Model.Database.BacktraceDatabaseSettings(databasePath) { MaxDatabaseSize = 100 });

			// クラッシュレポートの初期化
			this.backtraceClient = new BacktraceClient(config, database) { UnpackAggregateExcetpion = true };

			// コールバックの設定
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
		}

		/// <summary>
		/// BacktraceClient用のレポートを生成する
		/// </summary>
		private Backtrace.Model.BacktraceReport MakeBacktraceReport(Exception e)
		{
			// Each report attaches the default log file. Each of the handlers below sends one
			// report and then ends the process with exit code 1.
			return new Backtrace.Model.BacktraceReport(e, null,
				new List<string>() { GetDefaultLogFilePath() }, true);
		}

		/// <summary>
		/// C#のクラッシュハンドラコールバック
		/// </summary>
		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// クラッシュレポートの生成
			this.backtraceClient?.Send(MakeBacktraceReport((Exception)e.ExceptionObject));

			// アプリケーションを終了
			Environment.Exit(1);
		}

		/// <summary>
		/// C#の非同期処理でハンドルされなかった例外のコールバック
		/// </summary>
		private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			// クラッシュレポートの生成
			this.backtraceClient?.Send(MakeBacktraceReport(e.Exception));

			// アプリケーションを終了
			Environment.Exit(1);
		}

		/// <summary>
		/// WPFでハンドルされていない例外のコールバック
		/// </summary>
		private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			// クラッシュレポートの生成
			this.backtraceClient?.Send(MakeBacktraceReport(e.Exception));

			// アプリケーションを終了
			Environment.Exit(1);
		}
		#endregion
	}
}
