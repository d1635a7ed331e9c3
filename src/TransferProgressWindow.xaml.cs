/*
 * Window that displays the state of one transfer. A caller pushes each update through
 * UpdateProgress, which picks the title and message by direction and sets the bar as a percentage.
 * The minimize button changes only the window state.
 */
namespace ConnectivitySender
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// TransferProgressWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TransferProgressWindow : Window
    {
        /// <summary>
        /// Holds the id from the most recent UpdateProgress call.
        /// </summary>
        private int transactionId;

        public TransferProgressWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 進捗
        /// </summary>
        /// <param name="transId"></param>
        /// <param name="direction"></param>
        /// <param name="basename"></param>
        /// <param name="size"></param>
        /// <param name="progress"></param>
        public void UpdateProgress(Int32 transId, Int32 direction, string basename, Int64 size, Int64 progress)
        {
            this.transactionId = transId;
            // A direction equal to the send constant selects the upload texts, and any other value
            // selects the download texts.
            this.TitleText.Text = direction == SenderEngineInterop.TRANSFER_DIR_SEND ? Properties.Resources.Transfer_Upload : Properties.Resources.Transfer_Download;
            string message_f = (direction == SenderEngineInterop.TRANSFER_DIR_SEND ? Properties.Resources.Transfer_UploadMessage : Properties.Resources.Transfer_DownloadMessage);
            // The chosen resource string is a format whose first placeholder receives the file
            // base name.
            this.MessageText.Text = string.Format(message_f, basename);
            // Bytes done as a percentage: progress 250 of size 1000 gives 25.0. Division in double
            // keeps the fraction, and a size of 0 yields NaN or infinity rather than an exception.
            this.TransferProgress.Value = ((double)progress / (double)size) * 100.0;
        }

        /// <summary>
        /// 最小化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// キャンセル
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
