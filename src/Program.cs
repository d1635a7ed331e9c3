/*
 * Application startup gate: a named mutex in a static field lets one instance run at a time, and a
 * second instance sends a popup command and exits with code 1. An expired run period shows a
 * warning and also exits with code 1.
 */
namespace ConnectivitySender
{
    using System;
    using System.Threading;
    using System.Windows;
    using ConnectivitySender.Tools;

    /// <summary>
    /// アプリケーション
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// ミューテックス
        /// </summary>
        private static readonly Mutex Mutex = new Mutex(false, VenderConfig.MutexId);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private App()
        {
        }

        /// <summary>
        /// 起動時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // A zero timeout makes WaitOne return at once rather than block while another process
            // holds the mutex.
            if(!Mutex.WaitOne(TimeSpan.FromSeconds(0), false))
            {
                // 二重起動であればポップアップを送信する
                ControlClient.SendPopupCommand();

                // 終了する
                this.Shutdown(1);
                // Shutdown does not end this handler, so the return skips the expiry check.
                return;
            }

            if (TimeLock.ExecTimeExpired)
            {
                // 実行可能期間が過ぎている場合
                System.Windows.MessageBox.Show(ConnectivitySender.Properties.Resources.AppErr_Expired, ConnectivitySender.Properties.Resources.AppErr_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                this.Shutdown(1);
            }
        }
    }
}
