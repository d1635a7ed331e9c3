/*
 * Declares the P/Invoke surface of the native SenderEngine.dll, which captures a screen region and
 * sends it to a receiver URL along with audio, a back channel, file and clipboard transfer and PIN
 * entry. It holds integer codes, the imported StdCall functions and the delegates the engine calls
 * back through. StartSender returns a context handle, or IntPtr.Zero on failure. The request,
 * transfer, back-channel and Set...Callback functions other than SetLogCallback take that handle,
 * and StopSender ends it. The config, log, volume and crash-handler calls take no handle, and each
 * callback delegate ends with an IntPtr param matching the one given at registration.
 */
namespace ConnectivitySender {
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// The delegates handed to the Set...Callback functions are marshalled as native function
    /// pointers, and the marshaller does not keep a delegate alive. The caller must hold each one
    /// in a field for as long as the engine may call it, or the garbage collector can collect it
    /// and leave the engine with a dangling pointer.
    /// </summary>
    sealed class SenderEngineInterop
    {
        // SetSenderConfigのパラメタ
        public static int ENGINE_CFG_ENCODER = 0;  // エンコーダを指定。数値番号は以下の値を指定
        /// <summary>
        /// These are values for SetSenderConfig's second argument when cfgType is
        /// ENGINE_CFG_ENCODER. They reuse the same small numbers as the cfgType keys but form a
        /// separate range, so SetSenderConfig(ENGINE_CFG_ENCODER, ENGINE_CFG_ENCODER_VP8) passes
        /// (0, 2).
        /// </summary>
        public static int ENGINE_CFG_ENCODER_H264 = 0;
        public static int ENGINE_CFG_ENCODER_VP9 = 1;
        public static int ENGINE_CFG_ENCODER_VP8 = 2;
        /// <summary>
        /// HEVC is 4, not 3: the codes go to the engine unchanged, so each must equal the engine's
        /// number rather than follow a sequence.
        /// </summary>
        public static int ENGINE_CFG_ENCODER_HEVC = 4;
        /// <summary>
        /// The re-capture this key refers to is what ResetSenderVideo performs. That call repeats
        /// StartSender's capture, scale, frame-rate, magnification and useHwAccel arguments, but
        /// not the URL, machine name or back-channel flag.
        /// </summary>
        public static int ENGINE_CFG_USE_HW_AFTER_RESET = 1; // 再キャプチャ後HW使用かどうか 0=使用しない 1=使用する
        public static int ENGINE_CFG_SUSTAIN_CONN_PAUSE = 2; // 一時停止中もコネクションを保持するかどうか 0=保持しない 1=保持する
        public static int ENGINE_CFG_AUDIO_ENCODER = 3;    // 音声エンコーダを指定。数値番号は以下の値を指定
        /// <summary>
        /// These are values for the second argument when cfgType is ENGINE_CFG_AUDIO_ENCODER, so
        /// SetSenderConfig(ENGINE_CFG_AUDIO_ENCODER, ENGINE_CFG_AUDIO_ENCODER_OGG) passes (3, 1).
        /// </summary>
        public static int ENGINE_CFG_AUDIO_ENCODER_AAC = 0;
        public static int ENGINE_CFG_AUDIO_ENCODER_OGG = 1;

        // ConnectionCallback連携用パラメタ connType
        public static int CONNECTION_TYPE_CONTROL = 0;   // 制御コネクション
        /// <summary>
        /// These are the connType values delivered to ConnectionCallback, one per kind of
        /// connection, so a handler can tell which connection its localAddr belongs to.
        /// </summary>
        public static int CONNECTION_TYPE_VIDEO = 1;     // 映像コネクション
        public static int CONNECTION_TYPE_AUDIO = 2;     // 音声コネクション
        public static int CONNECTION_TYPE_BACKCHANNEL = 3; // バックチャネル

        // WindowStateCallback連携用パラメタ state
        public static int WINDOW_STATE_SINGLE = 0;
        /// <summary>
        /// The same codes serve as RequestWindowStateChange's newState and as the newState reported
        /// to WindowStateCallback, so a requested change and its notification use the same numbers.
        /// </summary>
        public static int WINDOW_STATE_MULTI = 1;
        public static int WINDOW_STATE_HIDDEN = 2;

        // TransferProgressCallback連携用パラメタ type
        public static int TRANSFER_TYPE_FILE = 1;
        /// <summary>
        /// These are codes for TransferProgressCallback's type argument; unlike the config,
        /// connection and window codes, they start at 1, not 0.
        /// </summary>
        public static int TRANSFER_TYPE_CLIPBOARD = 2;

        // TransferProgressCallback連携用パラメタ direction
        public static int TRANSFER_DIR_SEND = 1;
        /// <summary>
        /// Direction codes pair with the type codes above, so a file coming in from the receiver
        /// reports type 1 with direction 2.
        /// </summary>
        public static int TRANSFER_DIR_RECEIVE = 2;

        // 設定値
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetSenderConfig(int cfgType, int value);
        /// <summary>
        /// Reads back the value stored under one of the cfgType keys above, such as 0 or 1 for
        /// ENGINE_CFG_SUSTAIN_CONN_PAUSE. Like SetSenderConfig it takes no context handle, so these
        /// settings are not tied to one StartSender call.
        /// </summary>
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetSenderConfig(int cfgType);
                         
        // エンジン内部ログのハンドラを登録
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetLogCallback(
            [MarshalAs(UnmanagedType.FunctionPtr)]EngineLogCallback cb, IntPtr param);
        /// <summary>
        /// The log text arrives as a raw pointer with a size, not as a marshalled string, so the
        /// handler has to decode it itself using bufferSize. SetLogCallback takes no context, so
        /// this handler is not tied to one StartSender handle.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void EngineLogCallback(
            int level,
            IntPtr buffer,
            int bufferSize,
            IntPtr param);

        // エンジンを開始する
        // 戻り値はコンテキスト (失敗時はIntPtr.Zero)
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall, 
            CharSet = CharSet.Auto)]
        public static extern IntPtr StartSender(
            int offsetX,
            int offsetY,
            int captureWidth,
            int captureHeight,
            int scaleWidth,
            int scaleHeight,
            int framerate,
            int screenMagnification,
            int useBackchannel,
            string targetUrl,
            string machineName,
            int useHwAccel);

        // エンジンを停止する
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void StopSender(IntPtr context);

        // エンジンに対する要求の発行メソッド
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int RequestDisconnect(IntPtr context);
        /// <summary>
        /// Pause and resume are sender-side requests against the StartSender handle. A pause the
        /// receiver asks for is reported separately through PauseResumeCallback, which carries both
        /// a receiver flag and a sender flag.
        /// </summary>
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int RequestPause(IntPtr context);
        /// <summary>
        /// Whether the connection stays open between RequestPause and RequestResume is set
        /// beforehand by ENGINE_CFG_SUSTAIN_CONN_PAUSE through SetSenderConfig.
        /// </summary>
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int RequestResume(IntPtr context);

        // 接続開始のハンドラを登録
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetConnectionCallback(IntPtr context,
            [MarshalAs(UnmanagedType.FunctionPtr)]ConnectionCallback cb, IntPtr param);
        /// <summary>
        /// This callback is marshalled with CharSet.Ansi, so localAddr comes in as a narrow C
        /// string and reaches the handler as a managed String. The file-transfer callbacks instead
        /// use LPWStr for their names. connType is one of the CONNECTION_TYPE codes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void ConnectionCallback(
            IntPtr context,
            int connType,
            [MarshalAs(UnmanagedType.LPStr)]String localAddr,
            IntPtr param);

        // エラー発生時のハンドラを登録
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetErrorCallback(IntPtr context,
            [MarshalAs(UnmanagedType.FunctionPtr)]ErrorCallback cb, IntPtr param);
        /// <summary>
        /// errorCode is a raw engine code with no named constants in this class. The context
        /// argument lets one handler serve several StartSender handles.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ErrorCallback(IntPtr context, int errorCode, IntPtr param);

        // 受信側が一時停止またはレジューム（一時停止解除）した時のハンドラを登録
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetPauseResumeCallback(IntPtr context,
            [MarshalAs(UnmanagedType.FunctionPtr)]PauseResumeCallback cb, IntPtr param);
        /// <summary>
        /// Per the comments on the two flags, 0 means a pause is in effect, the reverse of the
        /// usual C truth convention. A handler must therefore test for == 0 to detect a pause.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void PauseResumeCallback(
            IntPtr context,
            int receiverPause, // 0=レシーバがpause要求
            int senderPause,   // 0=送信側pause有効
            IntPtr param);

        // バックチャネルからデータを受信した時のハンドラを登録
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetBackChannelCallback(IntPtr context,
            [MarshalAs(UnmanagedType.FunctionPtr)]BackChannelDataCallback cb, IntPtr param);
        /// <summary>
        /// The handler gets a native buffer pointer and its size. ReleaseBackChannelData takes the
        /// same context, data and dataSize, so those three values are handed back once the bytes
        /// have been read. PushBackChannelData also takes a raw IntPtr, so outgoing data has to sit
        /// in unmanaged or pinned memory for the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void BackChannelDataCallback(
            IntPtr context,
            IntPtr data,
            int dataSize,
            IntPtr param);
        // バックチャネルで受信したデータを解放する
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void ReleaseBackChannelData(
            IntPtr context,
            IntPtr data,
            int dataSize);
        // バックチャネルのデータを受信側に送信する
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int PushBackChannelData(
            IntPtr context,
            IntPtr data,
            int dataSize);

        // ビデオキャプチャの再初期化を行う
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ResetSenderVideo(
            IntPtr context,
            int offsetX,
            int offsetY,
            int captureWidth,
            int captureHeight,
            int scaleWidth,
            int scaleHeight,
            int framerate,
            int screenMagnification,
            int useHwAccel);

        // リレーサーバ経由接続時のバックチャネルの使用可否を設定する
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetBackchannelUseFlag(
            IntPtr context,
            int flag);   // 0=使用不可 1=使用可能(デフォルト)

        // 通信中である場合、ユーザ名を変更する
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall, 
            CharSet = CharSet.Unicode)]
        public static extern int ChangeSenderMachineName(
            IntPtr context,
            string machineName);

        // ウィンドウ状態の変更を要求する
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int RequestWindowStateChange(
            IntPtr context,
            int newState);
        // ウィンドウ状態変更を通知するハンドラを登録
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetWindowStateCallback(IntPtr context,
            [MarshalAs(UnmanagedType.FunctionPtr)]WindowStateCallback cb, IntPtr param);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void WindowStateCallback(
            IntPtr context,
            int newState,   // 新しいウィンドウ状態
            int totalCount, // 現在のmultiサポートクライアント数。singleの場合は常に0
            IntPtr param);

        // 実効ボリューム値を取得する (0=可否 1=要求拒否 2=取得失敗)
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetVolumeMute(out bool mute);
        // 基本ボリューム値を変更する (0=可否 1=要求拒否 2=取得失敗)
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetVolumeMute(bool mute);

        // Crashハンドラ
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        public static extern bool StartCrashHandler(
            string dbPath,
            string progPath,
            bool sendToServer,
            string logPath);

        // ファイル転送

        // 受信側からファイル入手通知を受けたとき
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetFileAvailableCallback(IntPtr context,
            [MarshalAs(UnmanagedType.FunctionPtr)]FileAvailableCallback cb, IntPtr param);
        /// <summary>
        /// A handler that accepts the offered file passes basename, fileId and fileSize unchanged
        /// to RequestFileReceive, whose parameters match them. fileSize is a 64-bit long, so sizes
        /// beyond 2 GiB fit.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FileAvailableCallback(
            IntPtr context,
            [MarshalAs(UnmanagedType.LPWStr)]String basename,
            int fileId,
            long fileSize,
            IntPtr param);

        // ファイルまたはクリップボード転送の進捗通知
        // typeはTRANSFER_TYPE_xx
        // directionはTRANSFER_DIR_xx
        // contentIdは転送ID
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetTransferProgressCallback(IntPtr context,
            [MarshalAs(UnmanagedType.FunctionPtr)]TransferProgressCallback cb, IntPtr param);
        /// <summary>
        /// transactionId links these reports to TransferErrorCallback and to RequestCancelTransfer,
        /// which both take it. type and direction use the TRANSFER_TYPE and TRANSFER_DIR codes, and
        /// size and progress are 64-bit longs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void TransferProgressCallback(
            IntPtr context,
            int transactionId,
            int type,
            int direction,
            [MarshalAs(UnmanagedType.LPWStr)]String basename,
            [MarshalAs(UnmanagedType.LPWStr)]String filename,
            int contentId,
            long size,
            long progress,
            IntPtr param);

        // クリップボード受信通知
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetTransferClipboardCallback(IntPtr context,
            [MarshalAs(UnmanagedType.FunctionPtr)]TransferClipboardCallback cb, IntPtr param);
        /// <summary>
        /// The clipboard payload arrives as a native pointer with an int size. RequestClipboardSend
        /// also carries a long dataHash alongside its data, but declares its size as a long.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void TransferClipboardCallback(
            IntPtr context,
            int transactionId,
            int dataType,
            IntPtr data,
            int dataSize,
            long dataHash,
            IntPtr param);

        // ファイルまたはクリップボード転送のエラー通知
        // transactionIdは転送開始時通知の値
        // errorは0=Fin,1=UserCancel,2=RemoteCancel,3=ConnectionLost
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetTransferErrorCallback(IntPtr context,
            [MarshalAs(UnmanagedType.FunctionPtr)]TransferErrorCallback cb, IntPtr param);
        /// <summary>
        /// Per the list above, 0 means the transfer finished, so this callback also reports normal
        /// completion and a handler should not treat every call as a failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void TransferErrorCallback(
            IntPtr context,
            int transactionId,
            int error,
            IntPtr param);

        // ファイル送信要求
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        public static extern int RequestFileSend(
            IntPtr context,
            String fileName);

        // 受信要求
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        public static extern int RequestFileReceive(
            IntPtr context,
            String baseName,
            int fileId,
            long fileSize);

        // クリップボード送信要求
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int RequestClipboardSend(
            IntPtr context,
            IntPtr data,
            long dataSize,
            int dataType,    // 0=テキスト 1=BITMAP
            long dataHash);

        // 転送のキャンセル要求
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void RequestCancelTransfer(
            IntPtr context,
            int transactionId);

        // 送信側自身のPIN要求
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetPinRequestCallback(IntPtr context,
            [MarshalAs(UnmanagedType.FunctionPtr)]PinRequestCallback cb, IntPtr param);
        /// <summary>
        /// The engine asks for the sender's own PIN here, and the answer goes back through
        /// SendPinCode with the same context. The flags and pinLength arrive as plain ints.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void PinRequestCallback(
            IntPtr context,
            int retryFlag,
            int legacyFlag,
            int pinLength,
            IntPtr param);

        // PIN送信
        [DllImport("SenderEngine.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        public static extern void SendPinCode(
            IntPtr context,
            string pinCode);
    }
}
