using System;
using System.IO;
using System.IO.Pipes;

namespace ConnectivitySender.Tools
{
	/// <summary>
	/// 起動済みのプロセスへコマンドを送信する
	/// </summary>
	static class ControlClient
	{
		/// <summary>
		/// Asks the running copy to pop up its list window; with no running copy it returns quietly.
		/// </summary>
		public static void SendPopupCommand()
		{
			try {
				using(var pipe = new NamedPipeClientStream(".", ControlServer.PipeName, PipeDirection.Out)) {
					pipe.Connect(1000);
					using(var writer = new StreamWriter(pipe)) {
						writer.WriteLine(ControlServer.PopupCommand);
					}
				}
			} catch(TimeoutException) {
			} catch(IOException) {
			}
		}
	}
}
