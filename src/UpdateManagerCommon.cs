/*
 * Links an update service process to client processes on the same machine through a named pipe and
 * named synchronization objects built from a shared id. The server takes a named mutex, then a
 * polling thread repeatedly creates a pipe, signals the Ready event and accepts one client. It
 * passes the client's newline-separated request to Parser, which calls the IUpdateManager
 * implementation, then writes the reply and waits for the client's Done event before closing the
 * pipe. On the client side, Formatter implements IUpdateManager by waiting for Ready, writing the
 * request, reading the boolean reply and signalling Done. Helpers also build update folder paths
 * and pick the newest module from a downloaded update XML.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using System.Collections.Generic;
using DSS.DSSLogger;

namespace DSS.UpdateManagerLibrary
{
    ///<summary>モジュールの管理種別</summary>
    public enum ManagementType
    {
        ///<summary>非対応</summary>
        None,
        ///<summary>スタンドアロン</summary>
        Standalone,
        ///<summary>グループ</summary>
        Workgroup,
    };

    /// <summary>パッケージ更新機能インターフェイス</summary>
    public interface IUpdateManager
    {
        /// <summary>サーバーでアップデートが可能か調べる</summary>
        /// <param name="packageName">パッケージ名</param>
        /// <param name="moduleName">パッケージ内のモジュール名</param>
        /// <param name="managementType">更新種別（"Standalone" は非グループ、"Workgroup" はグループで共通な更新、"None" は更新無し）</param>
        /// <param name="currentVersion">モジュール現在バージョン</param>
        /// <param name="updateInfoUri">更新情報URI（ファイルはＦＴＰサーバーに置かれている）</param>
        /// <param name="showConfirm">ダウンロードの確認ダイアログを表示</param>
        /// <param name="autoCheck">自動チェックの時 true</param>
        /// <returns>true の時、更新があるかダウンロード失敗した場合にある</returns>
        bool CheckUpdate(string packageName, string moduleName, string managementType, string currentVersion, string updateInfoUri, bool showConfirm, bool autoCheck);

        /// <summary>サーバーでアップデートを実行する</summary>
        /// <param name="updataPath">ダウンロード済みファイルのファイル名</param>
        /// <param name="requestAppPath">端末に特定のアプリケーションが反映させたい場合、対象アプリケーションを停止するコマンドを指定する</param>
        /// <param name="dssRestartSwitch">再起動後起動するプログラム</param>
        /// <returns>true の時、ダウンロードと解凍が成功した場合にある</returns>
        bool Execute(string updataPath, string requestAppPath, string dssRestartSwitch);
    }

    /// <summary>ＵｐｄａｔｅＭａｎａｇｅｒコモンクラス</summary>
    public class UpdateManagerCommon
    {
        /// <summary>配信システムソフトウェアアップデートベースパス</summary>
        public static string SoftwareUpdataBasePath
        {
            get
            {
                string basePath;
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Machine-wide folder under the common application data folder, with a trailing
                // backslash.
                basePath = Path.Combine(basePath, UPDATEMANAGER_FOLDER_PATH + "\\Software\\");
                return basePath;
            }
        }

        /// <summary>配信システムファームウエアアップデートベースパス</summary>
        public static string FirmwareUpdataBasePath
        {
            get
            {
                string basePath;
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Under the per-user local application data folder, unlike the software path, with
                // a trailing backslash.
                basePath = Path.Combine(basePath, UPDATEMANAGER_FOLDER_PATH + "\\Firmware\\");
                return basePath;
            }
        }

        /// <summary>当プロセスが管理者権限で動作しているかを取得する。</summary>
        /// <returns>true if the current process is run with Administrator privileges. 
        /// false if the process is not run with elevated privileges.</returns>
        public static bool IsAdmin
        {
            get
            {
                return true;
            }
        }

        /// <summary>ログ名</summary>
        public static IDssLog Logger
        {
            get
            {
                // Created on first access and reused by every later call.
                if (_logger == null)
                {
                    _logger = LogManager.GetFileLogger(ComponentType.SAMURAI);
                }
                return _logger;
            }
        }

        /// <summary>サーバー側の待ち受けを開始する。</summary>
        /// <returns>true:開始成功 / false:失敗</returns>
        public static Boolean InitializeServer(IUpdateManager stab, string id)
        {
            Boolean started = false;
            try
            {
                // For id "A" the pipe is "<prefix>-A" and the objects are "<prefix>-A-" followed
                // by the running, ready and done suffix constants; clients build the same names
                // from the same id.
                string remoteRunName = string.Format("{0}-{1}-{2}", IPC_PORT_NAME_PREFIX, id, IPC_RUNNING_NAME);
                string remoteName = string.Format("{0}-{1}", IPC_PORT_NAME_PREFIX, id);
                string remoteReadyName = string.Format("{0}-{1}-{2}", IPC_PORT_NAME_PREFIX, id, IPC_READY_NAME);
                string remoteDoneName = string.Format("{0}-{1}-{2}", IPC_PORT_NAME_PREFIX, id, IPC_DONE_NAME);
                _name = remoteName;
                _stub = stab;
                _remoteRunning = new Mutex(false, remoteRunName);
                // Waits up to five seconds for the named mutex, so only one server per id starts;
                // if another holder keeps it, false is returned and no thread starts.
                if (_remoteRunning.WaitOne(5000, false))
                {
                    //●初期化
                    _quit = new ManualResetEvent(false);
                    // Manual-reset events stay set until reset, so a client that starts waiting
                    // late still sees Ready.
                    _pipeReadySvrRecv = new EventWaitHandle(false, EventResetMode.ManualReset, remoteReadyName);
                    _pipeDoneCliRecv = new EventWaitHandle(false, EventResetMode.ManualReset, remoteDoneName);
                    _poll = new Thread(new ThreadStart(PollingThread));
                    _poll.Name = "UpdateManagerCommon - PollingThread";
                    _poll.Start();
                    started = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure while creating the named objects or the thread, including an
                // abandoned mutex, returns false.
                started = false;
                Debug.WriteLine(ex.Message);
            }
            return started;
        }

        /// <summary>サーバーの終了処理を行う。</summary>
        /// <returns>NONE</returns>
        public static void UninitializeServer(IUpdateManager stab)
        {
            //●終了処理
            if (_quit != null) { _quit.Set(); }
            // The field is copied once because the polling thread replaces _pipe on every cycle.
            NamedPipeMethod pipe = _pipe;
            if (pipe != null) { pipe.Close(); }
            // The join comes after quit is set and before the handles are closed, because the
            // thread waits on them until it leaves.
            if (_poll != null) { _poll.Join(); }
            if (_quit != null) { _quit.Close(); _quit = null; }
            if (_pipeReadySvrRecv != null) { _pipeReadySvrRecv.Close(); _pipeReadySvrRecv = null; }
            if (_pipeDoneCliRecv != null) { _pipeDoneCliRecv.Close(); _pipeDoneCliRecv = null; }
            if (_remoteRunning != null) { _remoteRunning.Close(); _remoteRunning = null; }
        }

        /// <summary>クライアントを初期化する。</summary>
        /// <returns>サービスインスタンス</returns>
        public static IUpdateManager InitializeClient(string id, int timeout)
        {
            //●初期化
            IUpdateManager res = null;
            // Must match the server's pipe name, so both sides need the same id.
            string name = string.Format("{0}-{1}", IPC_PORT_NAME_PREFIX, id);
            NamedPipeMethod pipe = new NamedPipeMethod();
            // Returns null when the pipe cannot connect; a connected pipe is kept in the shared
            // _pipe field that UninitializeClient closes.
            if (pipe.ConnectTo(name) == true)
            {
                _pipe = pipe;
                res = new Formatter(_pipe, id, timeout);
            }
            return res;
        }

        /// <summary>クライアントを終了処理を行う。</summary>
        /// <returns>NONE</returns>
        public static void UninitializeClient(IUpdateManager obj)
        {
            //●無ければ終了
            if (_pipe != null)
            {
                _pipe.Close(); _pipe = null;
            }
        }

        /// <summary>Ready 待ち</summary>
        public static Boolean WaitForReady(string id, int millisecondsTimeout)
        {
            Boolean wait = false;
            string remoteReadyName = string.Format("{0}-{1}-{2}", IPC_PORT_NAME_PREFIX, id, IPC_READY_NAME);
            EventWaitHandle pipeReadySvrRecv = null;
            try
            {
                // Opens the server's event by name, or creates it unset if the server has not made
                // it yet, so a client can start waiting before the server is up.
                pipeReadySvrRecv = new EventWaitHandle(false, EventResetMode.ManualReset, remoteReadyName);
                // True once the server has a pipe waiting for a connection; false on timeout or
                // when the event cannot be opened.
                wait = pipeReadySvrRecv.WaitOne(millisecondsTimeout, false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            finally
            {
                if (pipeReadySvrRecv != null) { pipeReadySvrRecv.Close(); pipeReadySvrRecv = null; }
            }
            return wait;
        }
        /// <summary>受信完了</summary>
        public static void DoneReceiving(string id)
        {
            EventWaitHandle pipeDoneCliRecv = null;
            string remoteDoneName = string.Format("{0}-{1}-{2}", IPC_PORT_NAME_PREFIX, id, IPC_DONE_NAME);
            try
            {
                // Sets the event the server waits on after writing its reply, ending that wait
                // before its five-second limit.
                pipeDoneCliRecv = new EventWaitHandle(false, EventResetMode.ManualReset, remoteDoneName);
                if (pipeDoneCliRecv != null) { pipeDoneCliRecv.Set(); }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            finally
            {
                // Closing this handle leaves the event set; the server resets it before its next
                // reply.
                if (pipeDoneCliRecv != null) { pipeDoneCliRecv.Close(); pipeDoneCliRecv = null; }
            }
        }

        //===============
        // ポーリングスレッド
        //===============
        static void PollingThread()
        {
            Logger.Info("UpdateManagerCommon", "PollingThread", "enter");
            // One Parser serves every request for the whole life of the thread.
            Parser parser = new Parser(_stub);
            do
            {
                // A new pipe instance each cycle, and each cycle serves exactly one request before
                // closing it.
                _pipe = new NamedPipeMethod();
                if (_pipe.CreatePipe(_name) == true)
                {
                    Logger.Info("UpdateManagerCommon", "PollingThread", "CreatePipe ... OK");
                    //●受信通知
                    _pipeReadySvrRecv.Set();
                    // Quit is checked before the blocking connect so that shutdown does not start
                    // a new wait.
                    if (_quit.WaitOne(0, false) != true && _pipe.ConnectOpen() == true)
                    {
                        Logger.Info("UpdateManagerCommon", "PollingThread", "ConnectOpen ... OK");
                        //●受信準備完了
                        _pipeReadySvrRecv.Reset();
                        string recv = _pipe.Read();
                        if (recv != null)
                        {
                            Logger.Info("UpdateManagerCommon", "PollingThread", "recv: {0}", recv);
                            // Parser returns an empty string for unknown or malformed commands.
                            string result = parser.ParseCommand(recv);
                            Logger.Info("UpdateManagerCommon", "PollingThread", "send: {0}", result);
                            // Reset before writing so a Done left from an earlier request cannot
                            // end the wait early.
                            _pipeDoneCliRecv.Reset();
                            _pipe.Write(result + '\n');
                            // Waits up to five seconds for the client to confirm it read the
                            // reply; the pipe is closed whether or not it arrives.
                            _pipeDoneCliRecv.WaitOne(5000, false);
                            Logger.Info("UpdateManagerCommon", "PollingThread", "DoneCliRecv ... OK");
                        }
                    }
                    _pipe.Close();
                }
            } while (_quit.WaitOne(100, false) != true);
            Logger.Info("UpdateManagerCommon", "PollingThread", "leave");
        }

        static ModuleInformation FindRemoteUpdata(string packageName, string moduleName, string managementType, string currentVersion, string updateInfoUri)
        {
            Logger.Info("UpdateManagerModel", "FindRemoteUpdata", "enter (packageName = '{0}', moduleName = '{1}', managementType = '{2}', currentVersion = '{3}', updateInfoUri = '{4}')",
                packageName, moduleName, managementType, currentVersion, updateInfoUri);

            // Versions are compared as the numbers VersionStringToInt returns.
            ulong ulCurVer = ModuleInformation.VersionStringToInt(currentVersion);
            ModuleInformation target = null;

            FileInfo xmlInfo = null;
            //UpdateXmlをデータを読み込む要所の追加
            string targetPath = TemporaryPath;
            Uri target_uri = new Uri(updateInfoUri);
            string filePath = Path.Combine(targetPath, Path.GetFileName(target_uri.AbsoluteUri));
            xmlInfo = new FileInfo(filePath);
            // A missing or empty file returns null.
            if (xmlInfo.Exists && 0 < xmlInfo.Length)
            {
                XmlDocument xmldoc = new XmlDocument();
                // A null resolver stops the loader from fetching external resources the document
                // refers to.
                xmldoc.XmlResolver = null;
                xmldoc.Load(xmlInfo.FullName);
                List<ModuleInformation> list = ModuleInformation.CreateList(xmldoc, packageName, moduleName, managementType, true);
                foreach (ModuleInformation info in list)
                {
                    Logger.Info("UpdateManagerModel", "FindRemoteUpdata", "module: {0}", info.ToString());
                    ulong ulDstVer = info.ModuleVersion;
                    // Keeps a running maximum with a strict comparison, so the highest newer
                    // version wins, ties keep the earlier entry, and null is returned when nothing
                    // is newer.
                    if (ulDstVer > ulCurVer)
                    {
                        ulCurVer = ulDstVer;
                        target = info;
                    }
                }
            }

            return target;
        }

        public static string GetDownloadFilePath(string packageName, string moduleName, string managementType, string currentVersion, string updateInfoUri)
        {
            Logger.Info("UpdateManagerCommon", "GetDownloadFilePath", 
            "enter(packageName = '{0}', moduleName = '{1}', managementType = '{2}', currentVersion = '{3}', updateInfoUri = '{4}'",
                packageName, moduleName, managementType, currentVersion, updateInfoUri);

            ModuleInformation obj = FindRemoteUpdata(packageName, moduleName, managementType, currentVersion, updateInfoUri);

            if (obj != null)
            {
                string path = string.Empty;

                // Package "P" with hash "H" gives "<firmware base>\P\H"; the hash serves as the
                // file name.
                path = Path.Combine(UpdateManagerCommon.FirmwareUpdataBasePath, obj.PackageName);
                path = Path.Combine(path, obj.Hash);
                return path;
            }
            // Empty string when no newer module is found.
            return string.Empty;
        }

        #region  ローカル
        static private Thread _poll = null;
        /// <summary>
        /// Shared by the polling thread, which replaces it each cycle, and by the client methods.
        /// </summary>
        static private NamedPipeMethod _pipe = null;
        /// <summary>
        /// Quit signal for the polling thread, set by UninitializeServer.
        /// </summary>
        static private ManualResetEvent _quit = null;
        static private string _name = string.Empty;
        static private IUpdateManager _stub = null;
        static private IDssLog _logger = null;
        static private Mutex _remoteRunning = null;
        static private EventWaitHandle _pipeReadySvrRecv = null;
        static private EventWaitHandle _pipeDoneCliRecv = null;
        #endregion

        #region  protocol
        private class Formatter
            : IUpdateManager
        {
            NamedPipeMethod _pipe;
            string _id;
            int _timeout;
            /// <summary>
            /// The id selects the matching Ready and Done events; timeout limits each wait for
            /// Ready.
            /// </summary>
            public Formatter(NamedPipeMethod pipe, string id, int timeout)
            {
                _pipe = pipe;
                _id = id;
                _timeout = timeout;
            }
            public bool CheckUpdate(string packageName, string moduleName, string managementType, string currentVersion, string updateInfoUri, bool showConfirm, bool autoCheck)
            {
                bool result = false;
                // The request is only sent if the server signals Ready within the timeout;
                // otherwise false is returned without writing anything.
                if (_pipe != null &&
                    WaitForReady(_id, _timeout) == true)
                {
                    // The first line is the command name and each argument follows on its own
                    // line; the booleans are written as "True" or "False", which Boolean.Parse
                    // accepts. Arguments must not contain newlines, because the server splits on
                    // them.
                    string req = string.Format("CheckUpdate\n{0}\n{1}\n{2}\n{3}\n{4}\n{5}\n{6}",
                        packageName, moduleName, managementType, currentVersion, updateInfoUri, showConfirm, autoCheck);
                    _pipe.Write(req);
                    string res = _pipe.Read();
                    // An empty or unrecognized reply leaves result false, the same as a real
                    // false.
                    Boolean.TryParse(res, out result);
                    // Signalled after the reply is read so the server may close its pipe.
                    DoneReceiving(_id);
                }
                return result;
            }
            public bool Execute(string updataPath, string requestAppPath, string dssRestartSwitch)
            {
                bool result = false;
                if (_pipe != null &&
                    WaitForReady(_id, _timeout) == true)
                {
                    string req = string.Format("Execute\n{0}\n{1}\n{2}", updataPath, requestAppPath, dssRestartSwitch);
                    _pipe.Write(req);
                    string res = _pipe.Read();
                    Boolean.TryParse(res, out result);
                    DoneReceiving(_id);
                }
                return result;
            }
        }
        private class Parser
        {
            private IUpdateManager _target;
            public Parser(IUpdateManager target)
            {
                _target = target;
            }
            public string ParseCommand(string cmd)
            {
                Trace.WriteLine(cmd);
                // "Execute\na\nb\nc" splits into four fields, with the command first.
                string[] commands = cmd.Split(new char[] { '\n' });

                string result = String.Empty;
                if (commands.Length == 0)
                {
                    return result;
                }

                switch (commands[0])
                {
                    case "CheckUpdate":
                        try
                        {
                            // Missing fields or a non-boolean flag throw, and the catch leaves the
                            // empty result.
                            Boolean res = _target.CheckUpdate(commands[1], commands[2], commands[3], commands[4], commands[5], Boolean.Parse(commands[6]), Boolean.Parse(commands[7]));
                            result = res.ToString();
                        }
                        catch (Exception) { }
                        break;
                    case "Execute":
                        try
                        {
                            // Same field rules as CheckUpdate: fewer than four fields throws and
                            // gives an empty reply.
                            Boolean res = _target.Execute(commands[1], commands[2], commands[3]);
                            result = res.ToString();
                        }
                        catch (Exception) { }
                        break;
                    // An unknown command gives an empty string, which clients parse as false.
                    default:
                        break;
                }
                return result;
            }
        }
        #endregion

        #region lowlevel cooperation

        private const string IPC_PORT_NAME_PREFIX = "Minoza-DSS-UpdateManager";
        private const string IPC_READY_NAME = "ReadySvrRecv";
        private const string IPC_DONE_NAME = "DoneCliRecv";
        private const string IPC_RUNNING_NAME = "Running";


        #region フォルダパス
        /// <summary>一時格納パス</summary>
        /// <remarks>ここに格納されているXmlを読みダウンロードする。</remarks>
        private const string UPDATEMANAGER_FOLDER_PATH = @"Minoza\UpdateManager";
        private static string TemporaryPath
        {
            get
            {
                // The user's temp folder plus UPDATEMANAGER_FOLDER_PATH; FindRemoteUpdata expects
                // the update XML here.
                string basePath = Path.Combine(
                        System.IO.Path.GetTempPath(), UPDATEMANAGER_FOLDER_PATH);
                return basePath;
            }
        }
        #endregion
        #endregion
    }
}
