namespace ConnectivitySender.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションを指定して
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスによって使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ConnectivitySender.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。オーバーライドは、
        ///   このクラスを使用して、すべてのリソース参照を検索します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string About_Title {
            get {
                return ResourceManager.GetString("About_Title", resourceCulture);
            }
        }
        
        public static string AppErr_AlreadyExecute {
            get {
                return ResourceManager.GetString("AppErr_AlreadyExecute", resourceCulture);
            }
        }
        
        public static string AppErr_Expired {
            get {
                return ResourceManager.GetString("AppErr_Expired", resourceCulture);
            }
        }
        
        public static string AppErr_Title {
            get {
                return ResourceManager.GetString("AppErr_Title", resourceCulture);
            }
        }
        
        public static string Legal_Confirm {
            get {
                return ResourceManager.GetString("Legal_Confirm", resourceCulture);
            }
        }
        
        public static string Legal_Message {
            get {
                return ResourceManager.GetString("Legal_Message", resourceCulture);
            }
        }
        
        public static string Legal_Title {
            get {
                return ResourceManager.GetString("Legal_Title", resourceCulture);
            }
        }
        
        public static string List_ErrorConnect {
            get {
                return ResourceManager.GetString("List_ErrorConnect", resourceCulture);
            }
        }
        
        public static string List_ErrorInvalidReceiver {
            get {
                return ResourceManager.GetString("List_ErrorInvalidReceiver", resourceCulture);
            }
        }
        
        public static string List_ErrorLimit {
            get {
                return ResourceManager.GetString("List_ErrorLimit", resourceCulture);
            }
        }
        
        public static string List_InputDisabled {
            get {
                return ResourceManager.GetString("List_InputDisabled", resourceCulture);
            }
        }
        
        public static string List_InputEnabled {
            get {
                return ResourceManager.GetString("List_InputEnabled", resourceCulture);
            }
        }
        
        public static string List_Manual {
            get {
                return ResourceManager.GetString("List_Manual", resourceCulture);
            }
        }
        
        public static string List_Select {
            get {
                return ResourceManager.GetString("List_Select", resourceCulture);
            }
        }
        
        public static string List_Title {
            get {
                return ResourceManager.GetString("List_Title", resourceCulture);
            }
        }
        
        public static string Manual_Cancel {
            get {
                return ResourceManager.GetString("Manual_Cancel", resourceCulture);
            }
        }
        
        public static string Manual_Connect {
            get {
                return ResourceManager.GetString("Manual_Connect", resourceCulture);
            }
        }
        
        public static string Manual_Connecting {
            get {
                return ResourceManager.GetString("Manual_Connecting", resourceCulture);
            }
        }
        
        public static string Manual_ConnFail {
            get {
                return ResourceManager.GetString("Manual_ConnFail", resourceCulture);
            }
        }
        
        public static string Manual_ConnFailCheck {
            get {
                return ResourceManager.GetString("Manual_ConnFailCheck", resourceCulture);
            }
        }
        
        public static string Manual_Desc {
            get {
                return ResourceManager.GetString("Manual_Desc", resourceCulture);
            }
        }
        
        public static string Manual_Message {
            get {
                return ResourceManager.GetString("Manual_Message", resourceCulture);
            }
        }
        
        public static string Manual_Title {
            get {
                return ResourceManager.GetString("Manual_Title", resourceCulture);
            }
        }
        
        public static string Menu_Quit {
            get {
                return ResourceManager.GetString("Menu_Quit", resourceCulture);
            }
        }
        
        public static string Menu_Settings {
            get {
                return ResourceManager.GetString("Menu_Settings", resourceCulture);
            }
        }
        
        public static string PinCode_Error {
            get {
                return ResourceManager.GetString("PinCode_Error", resourceCulture);
            }
        }
        
        public static string PinCode_Message {
            get {
                return ResourceManager.GetString("PinCode_Message", resourceCulture);
            }
        }
        
        public static string PinCode_Title {
            get {
                return ResourceManager.GetString("PinCode_Title", resourceCulture);
            }
        }
        
        public static string Setting_About {
            get {
                return ResourceManager.GetString("Setting_About", resourceCulture);
            }
        }
        
        public static string Setting_CheckUpdate {
            get {
                return ResourceManager.GetString("Setting_CheckUpdate", resourceCulture);
            }
        }
        
        public static string Setting_LegalNotice {
            get {
                return ResourceManager.GetString("Setting_LegalNotice", resourceCulture);
            }
        }
        
        public static string Setting_Quality_0 {
            get {
                return ResourceManager.GetString("Setting_Quality_0", resourceCulture);
            }
        }
        
        public static string Setting_Quality_1 {
            get {
                return ResourceManager.GetString("Setting_Quality_1", resourceCulture);
            }
        }
        
        public static string Setting_Quality_2 {
            get {
                return ResourceManager.GetString("Setting_Quality_2", resourceCulture);
            }
        }
        
        public static string Setting_Quality_3 {
            get {
                return ResourceManager.GetString("Setting_Quality_3", resourceCulture);
            }
        }
        
        public static string Setting_Quality_4 {
            get {
                return ResourceManager.GetString("Setting_Quality_4", resourceCulture);
            }
        }
        
        public static string Setting_SenderName {
            get {
                return ResourceManager.GetString("Setting_SenderName", resourceCulture);
            }
        }
        
        public static string Setting_Title {
            get {
                return ResourceManager.GetString("Setting_Title", resourceCulture);
            }
        }
        
        public static string Setting_VersionFormat {
            get {
                return ResourceManager.GetString("Setting_VersionFormat", resourceCulture);
            }
        }
        
        public static string Setting_VideoQuality {
            get {
                return ResourceManager.GetString("Setting_VideoQuality", resourceCulture);
            }
        }
        
        public static string Transfer_Cancel {
            get {
                return ResourceManager.GetString("Transfer_Cancel", resourceCulture);
            }
        }
        
        public static string Transfer_Download {
            get {
                return ResourceManager.GetString("Transfer_Download", resourceCulture);
            }
        }
        
        public static string Transfer_DownloadCancel {
            get {
                return ResourceManager.GetString("Transfer_DownloadCancel", resourceCulture);
            }
        }
        
        public static string Transfer_DownloadCancelMessage {
            get {
                return ResourceManager.GetString("Transfer_DownloadCancelMessage", resourceCulture);
            }
        }
        
        public static string Transfer_DownloadComplete {
            get {
                return ResourceManager.GetString("Transfer_DownloadComplete", resourceCulture);
            }
        }
        
        public static string Transfer_DownloadCompleteMessage {
            get {
                return ResourceManager.GetString("Transfer_DownloadCompleteMessage", resourceCulture);
            }
        }
        
        public static string Transfer_DownloadMessage {
            get {
                return ResourceManager.GetString("Transfer_DownloadMessage", resourceCulture);
            }
        }
        
        public static string Transfer_Fail {
            get {
                return ResourceManager.GetString("Transfer_Fail", resourceCulture);
            }
        }
        
        public static string Transfer_FailEmptyFile {
            get {
                return ResourceManager.GetString("Transfer_FailEmptyFile", resourceCulture);
            }
        }
        
        public static string Transfer_FailMessage {
            get {
                return ResourceManager.GetString("Transfer_FailMessage", resourceCulture);
            }
        }
        
        public static string Transfer_Minimizie {
            get {
                return ResourceManager.GetString("Transfer_Minimizie", resourceCulture);
            }
        }
        
        public static string Transfer_Ok {
            get {
                return ResourceManager.GetString("Transfer_Ok", resourceCulture);
            }
        }
        
        public static string Transfer_OpenFolder {
            get {
                return ResourceManager.GetString("Transfer_OpenFolder", resourceCulture);
            }
        }
        
        public static string Transfer_Upload {
            get {
                return ResourceManager.GetString("Transfer_Upload", resourceCulture);
            }
        }
        
        public static string Transfer_UploadCancel {
            get {
                return ResourceManager.GetString("Transfer_UploadCancel", resourceCulture);
            }
        }
        
        public static string Transfer_UploadCancelMessage {
            get {
                return ResourceManager.GetString("Transfer_UploadCancelMessage", resourceCulture);
            }
        }
        
        public static string Transfer_UploadComplete {
            get {
                return ResourceManager.GetString("Transfer_UploadComplete", resourceCulture);
            }
        }
        
        public static string Transfer_UploadCompleteMessage {
            get {
                return ResourceManager.GetString("Transfer_UploadCompleteMessage", resourceCulture);
            }
        }
        
        public static string Transfer_UploadMessage {
            get {
                return ResourceManager.GetString("Transfer_UploadMessage", resourceCulture);
            }
        }
        
        public static string Update_Fail {
            get {
                return ResourceManager.GetString("Update_Fail", resourceCulture);
            }
        }
        
        public static string Update_FailTitle {
            get {
                return ResourceManager.GetString("Update_FailTitle", resourceCulture);
            }
        }
        
        public static string Update_Latest {
            get {
                return ResourceManager.GetString("Update_Latest", resourceCulture);
            }
        }
        
        public static string Update_LatestTitle {
            get {
                return ResourceManager.GetString("Update_LatestTitle", resourceCulture);
            }
        }
        
        public static string Update_NotifyFormat {
            get {
                return ResourceManager.GetString("Update_NotifyFormat", resourceCulture);
            }
        }
        
        public static string Update_NotifyMandatory {
            get {
                return ResourceManager.GetString("Update_NotifyMandatory", resourceCulture);
            }
        }
        
        public static string Update_NotifyOptional {
            get {
                return ResourceManager.GetString("Update_NotifyOptional", resourceCulture);
            }
        }
        
        public static string Update_NotifyTitle {
            get {
                return ResourceManager.GetString("Update_NotifyTitle", resourceCulture);
            }
        }
    }
}
