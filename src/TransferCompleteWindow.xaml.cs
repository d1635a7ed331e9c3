/*
 * Shows a modal completion message with an optional button that opens a folder. The static Show
 * keeps at most one window in windowInstance: it closes any earlier window before showing the new
 * one, and every window's Closed handler clears that field.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ConnectivitySender
{
  /// <summary>
  /// TransferCompleteWindow.xaml の相互作用ロジック
  /// </summary>
  public partial class TransferCompleteWindow : Window
  {
    public TransferCompleteWindow()
    {
      InitializeComponent();
    }

    static TransferCompleteWindow windowInstance;
    private string openFolder = "";

    public static void Show(string message, string caption, string folderPath = "")
    {
      var win = new TransferCompleteWindow();
      win.TitleText.Text = caption;
      win.MessageText.Text = message;

      if(!string.IsNullOrWhiteSpace(folderPath))
      {
        win.openFolder = folderPath;
        win.OpenButton.Visibility = Visibility.Visible;
      }

      win.Closed += new EventHandler(Win_Closed);
      // Closing the old window fires its Closed handler, which nulls the field, so the new window
      // must be stored only after this close.
      if(windowInstance != null)
        windowInstance.Close();

      windowInstance = win;
      // ShowDialog blocks the caller until this new window is closed.
      win.ShowDialog();
    }

    public static void CloseExistingWindow()
    {
      if(windowInstance != null)
        windowInstance.Close();
    }

    static void Win_Closed(object sender, EventArgs e)
    {
      windowInstance = null;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
      // The Open button is visible only when a folder path was passed to Show, so openFolder is
      // non-blank when this runs.
      System.Diagnostics.Process.Start(openFolder);
      Close();
    }
  }
}
