using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace ConnectivitySender.Tools
{
	/// <summary>
	/// 二重起動したプロセスからのコマンドを受け付ける (名前付きパイプ)
	/// </summary>
	static class ControlServer
	{
		internal const string PopupCommand = "popup";

		private static CancellationTokenSource cancellation = null;

		/// <summary>
		/// One pipe for each user, named after the mutex, as the mutex is held per session.
		/// </summary>
		internal static string PipeName { get { return VenderConfig.MutexId + "_" + Environment.UserName; } }

		public static void StartServer()
		{
			StopServer();
			cancellation = new CancellationTokenSource();
			Serve(cancellation.Token);
		}

		public static void StopServer()
		{
			if(cancellation != null) {
				cancellation.Cancel();
				cancellation = null;
			}
		}

		/// <summary>
		/// Started on the UI thread, so each command is carried out there.
		/// </summary>
		private static async void Serve(CancellationToken token)
		{
			try {
				while(true) {
					using(var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)) {
						await pipe.WaitForConnectionAsync(token);
						string command;
						try {
							command = await new StreamReader(pipe).ReadLineAsync();
						} catch(IOException) {
							// The client went away before its command was read.
							continue;
						}
						if(command == PopupCommand)
							(Application.Current.MainWindow as MainWindow)?.PopupListWindow();
					}
				}
			} catch(OperationCanceledException) {
				// StopServer
			} catch(IOException) {
				// The pipe could not be made; this copy runs on without it.
			}
		}
	}
}
