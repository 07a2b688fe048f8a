/*
 * Downloads one URI to a local file on a background thread, resuming from the file's current
 * length and retrying failed attempts. BeginDownload starts DownloadCore, which opens the file and
 * then loops over TryDownloadBlock. Each attempt sends a range request from the downloaded size,
 * reads the server's start offset and total size, truncates the file to that offset and streams
 * the body in buffer-sized chunks. After every attempt the file length becomes the downloaded
 * size, and the loop goes on while bytes remain, retries remain and no cancel is signalled. The
 * final status, after an optional MD5 check, is reported through events raised on the worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace DSS.UpdateManagerLibrary
{
    ///<summary>Downloaderの通知イベントのハンドラを表すデリゲート</summary>
    public delegate void DownloaderStatusChangedEventHandler(Downloader sender, DownloaderStatus status, int failCount, bool end);

    ///<summary>DownloaderのDownloaderInProgressの通知イベントのハンドラを表すデリゲート</summary>
    public delegate void DownloaderInProgressEventHandler(Downloader sender, long curSize, long totalSize);

    ///<summary>DownloaderのDownloaderError通知イベントのハンドラを表すデリゲート</summary>
    public delegate void DownloaderErrorEventHandler(Downloader sender, int failCount, Exception ex);

    ///<summary>
    ///Downloaderの状態値を表す
    ///</summary>
    public enum DownloaderStatus
    {
        /// <summary>
        /// Value a new instance holds before the download thread has reported any status.
        /// </summary>
        Idle,
        ///<summary>ダウンロード中の状態を表す</summary>
        Downloading,
        ///<summary>ダウンロードが正常終了した状態を表す</summary>
        Finished,
        ///<summary>ダウンロードがキャンセルされた状態を表す</summary>
        Canceled,
        ///<summary>ダウンロードが失敗した状態を表す</summary>
        Failed,
        ///<summary>ダウンロードしたファイルのハッシュ値に異常が発見された状態を表す</summary>
        HashError,
    }

    /// <summary>
    /// ファイルをダウンロードするクラス。
    /// </summary>
    /// <remarks>
    /// 中断した場所からダウンロードを再開するレジュームや
    /// ダウンロード失敗時の再試行などの機能を実装しています。
    /// </remarks>
    public class Downloader : IDisposable
    {
        // インスタンス変数 ---------------------------
        // ダウンロード中止イベント
        private ManualResetEvent _cancelEvent = new ManualResetEvent(false);
        // ダウンロード処理スレッド
        private Thread _thread = null;
        // ステータス変更を通知するイベント
        private DownloaderStatusChangedEventHandler _downloaderStatusChangedEventHandler = null;
        // ダウンロード進捗を通知するイベント
        private DownloaderInProgressEventHandler _downloaderInProgressEventHandler = null;
        //エラー発生通知イベント
        private DownloaderErrorEventHandler _downloaderErrorEventHandler = null;
        // ダウンロード失敗回数
        private int _failCount = 0;
        // ダウンロード再試行回数
        private int _retryCount = 0;
        // ダウンロード再試行時間
        private int _retryDelay = 0;
        // ステータス
        private DownloaderStatus _status = DownloaderStatus.Idle;
        // 検出された例外
        private WebExceptionStatus _webExpStatus = WebExceptionStatus.Success;
        // プロキシ
        private IWebProxy _proxy = null;
        // HTTP接続タイムアウト時間 ( 0 は無制限, ( 単位 : ミリ秒 ) )
        private int _requestTimeout = 100000; // 100秒
        // HTTP受信／送信タイムアウト時間 ( 0 は無制限 ( 単位 : ミリ秒 ) )
        private int _readWriteTimeout = 300000; // 300秒
        // ダウンロードURI
        private string _uri = String.Empty;
        // ダウンロードするファイルのパス
        private string _path = String.Empty;
        // バッファ
        private byte[] _buffer = new byte[BUF_SIZE];
        // ダウンロードしたサイズ
        private long _downloadedSize = 0;
        // ダウンロードファイル全体のサイズ
        private long _totalSize = long.MaxValue;
        // ダウンロード対象ファイルの正しいハッシュ値
        private string _correctHash = String.Empty;
        //汎用データ
        private object _tag = null;

        // 定数 ------------------------------
        // バッファーサイズ
        private const int BUF_SIZE = 1024;
        // ダウンロードレジューム時HTTPヘッダの「Content-Range」抽出用正規表現
        private const string CONTENT_RANGE_MATCHING = @"bytes\s+(?:(?<first>\d*)-(?<last>\d*)|\*)/(?:(?<len>\d+)|\*)";

        // インポート ------------------------
        [DllImport("CryptLib.dll", EntryPoint = "#3", CharSet = CharSet.Unicode)]
        private static extern Boolean GetMD5HashValue
            (string path, byte[] dest, out uint destCount);

        /// <summary>
        /// リトライ回数（0:リトライを行わない）
        /// </summary>
        public int RetryCount
        {
            get
            {
                return _retryCount;
            }
            set
            {
                // Checked against the failure count after each attempt, so 0 allows a single
                // attempt and 2 allows up to three before Failed is reported.
                _retryCount = value;
            }
        }

        /// <summary>
        /// リトライ時の待機時間（ミリ秒）
        /// </summary>
        public int RetryDelay
        {
            get
            {
                return _retryDelay;
            }
            set
            {
                // Milliseconds waited before each retry; the wait is on the cancel event, so
                // CancelDownload ends it early.
                _retryDelay = value;
            }
        }

        /// <summary>
        /// 接続タイムアウト時間
        /// </summary>
        /// <remarks>
        /// WebRequest.Timeoutを参照してください。
        /// </remarks>
        public int RequestTimeout
        {
            get
            {
                return this._requestTimeout;
            }
            set
            {
                // Copied onto HttpWebRequest.Timeout at the start of each attempt; other request
                // types do not use it.
                this._requestTimeout = value;
            }
        }

        /// <summary>
        /// 受信／送信タイムアウト時間
        /// </summary>
        /// <remarks>
        /// WebRequest.ReadWriteTimeoutを参照してください。
        /// </remarks>
        public int ReadWriteTimeout
        {
            get
            {
                return this._readWriteTimeout;
            }
            set
            {
                // Copied onto HttpWebRequest.ReadWriteTimeout at each attempt, limiting each
                // blocking read from the response stream.
                this._readWriteTimeout = value;
            }
        }

        /// <summary>現在のステータスを取得する</summary>
        public DownloaderStatus Status
        {
            get
            {
                // Updated just before each status event is raised, so a handler reading it sees
                // the value it was passed.
                return this._status;
            }
        }

        /// <summary>発見された例外を取得する</summary>  
        public WebExceptionStatus DownloadExceptionStatus
        {
            get 
            { 
                // Holds the status of the latest WebException; BeginDownload does not reset it, so
                // it can carry over from an earlier run.
                return this._webExpStatus; 
            }
            private set 
            { 
                this._webExpStatus = value; 
            }
        }

        public IWebProxy Proxy
        {
            get { return this._proxy; }
            // Copied onto each HTTP request; null sends requests without a proxy, which is also
            // the fallback when the default proxy cannot be read.
            set { this._proxy = value; }
        }

        /// <summary>FTPURIを設定／取得する</summary>
        public string URI
        {
            get
            {
                return this._uri;
            }
            set
            {
                // Passed to WebRequest.Create on every attempt, so its scheme picks the request
                // type; only HTTP requests get the range, timeout and proxy settings.
                this._uri = value;
            }
        }

        /// <summary>ダウンロードするファイルのフルパスを設定／取得する</summary>
        public string Path
        {
            get
            {
                return this._path;
            }
            set
            {
                // The file is opened with OpenOrCreate, so an existing file at this path is
                // treated as a partial download and its length becomes the resume offset.
                this._path = value;
            }
        }

        /// <summary>1回の処理で受信／送信するバイト配列のバイト数を設定／取得する</summary>
        public long BufferSize
        {
            get
            {
                return _buffer.Length;
            }
            set
            {
                // Allocates a new array of the given length; TransferStream reads each chunk into
                // this array and writes it out from the same array.
                _buffer = new byte[value];
            }
        }

        /// <summary>ダウンロード対象ファイルのサイズを取得する</summary>
        public long TotalSize
        {
            get
            {
                // Holds long.MaxValue until a response reports the size, so the loop's size test
                // stays true before the first successful response.
                return this._totalSize;
            }
        }

        /// <summary>ダウンロード済みのファイルのサイズを取得する</summary>
        public long DownloadedSize
        {
            // Set from the file length when the thread starts and after every attempt, not after
            // every chunk; the progress event carries the live count.
            get { return _downloadedSize; }
        }

        /// <summary>
        /// 処理中(true)か終了(false)かを表す
        /// </summary>
        public bool IsRunning
        {
            get
            {
                Boolean isRunning = false;
                lock (this)
                {
                    isRunning = this._thread != null;
                    if (isRunning)
                    {
                        // Join(0) does not block: it returns true once the thread has ended, so a
                        // finished thread whose field is not yet cleared counts as not running.
                        isRunning = !this._thread.Join(0);
                    }
                }
                return isRunning;
            }
        }


        /// <summary>ダウンロード対象ファイルの正しいハッシュ値を設定／取得する</summary>
        public string CorrectHash
        {
            get { return this._correctHash; }
            // Compared without regard to case with the uppercase hex MD5 of the finished file; an
            // empty value skips the check.
            set { this._correctHash = value; }
        }

        /// <summary>汎用データポインター</summary>
        public object Tag
        {
            get
            {
                return this._tag;
            }
            set
            {
                this._tag = value;
            }
        }

        // イベント -------------------------------------

        /// <summary>ダウンロード状態の変化を通知する</summary>
        public event DownloaderStatusChangedEventHandler DownloaderStatusChanged
        {
            add
            {
                _downloaderStatusChangedEventHandler += value;
            }
            remove
            {
                _downloaderStatusChangedEventHandler -= value;
            }
        }

        /// <summary>ダウンロード状態の変化を通知する</summary>
        public event DownloaderInProgressEventHandler DownloaderInProgress
        {
            add
            {
                // Handlers run on the download thread once for every chunk written to the file.
                _downloaderInProgressEventHandler += value;
            }
            remove
            {
                _downloaderInProgressEventHandler -= value;
            }
        }

        /// <summary>ダウンロードでエラーが発生した時に通知する</summary>
        public event DownloaderErrorEventHandler DownloaderError
        {
            add
            {
                // Handlers run on the download thread after each failed attempt and after an error
                // outside the attempt loop.
                _downloaderErrorEventHandler += value;
            }
            remove
            {
                _downloaderErrorEventHandler -= value;
            }
        }

        // プロパティ ---------------------------
        // 
        // 成功するまでにもう一回ダウンロードを続行すべきかどうかを取得する（内部使用専用）
        // 
        private bool CanContinueDownload
        {
            get
            {
                // With RetryCount 2, failures 1 and 2 keep the loop going and failure 3 makes 3 <=
                // 2 false; WaitOne(0) polls the cancel event without blocking.
                return (this._downloadedSize < this._totalSize)
                    && (this._failCount <= this._retryCount)
                    && !this._cancelEvent.WaitOne(0, false);
            }
        }


        /// <summary>
        /// オブジェクトを初期化します。
        /// </summary>
        public Downloader()
        {
            try
            {
                // Reading DefaultWebProxy can throw when the proxy settings cannot be read;
                // downloads then go without a proxy.
                this._proxy = WebRequest.DefaultWebProxy;
            }
            catch (Exception)
            {
                this._proxy = null;
            }
        }


        /// <overloads>オブジェクトを破棄する。</overloads>
        public void Dispose()
        {
            // 処理中止
            this.CancelDownload();
            // スレッド終了待ち
            this.Join();
            // イベントを開放する
            this._cancelEvent.Close();
        }

        //  ダウンロード -------------------------------------

        /// <summary>
        /// ファイルダウンロードを開始します
        /// </summary>
        public void BeginDownload()
        {
            // The lock makes the null check and the thread start one step, so a call while a
            // download runs does nothing.
            lock (this)
            {
                if (this._thread == null)
                {
                    // Clears a cancel left over from an earlier run; otherwise the new loop would
                    // stop after its first attempt.
                    this._cancelEvent.Reset();
                    // Resetting the total makes CanContinueDownload true until a response reports
                    // the real size.
                    this._totalSize = long.MaxValue;
                    this._thread = new Thread(new ThreadStart(this.DownloadCore));
                    this._thread.Name = "Downloader - DownloadCore";
                    this._thread.Start();
                }
            }
        }

        /// <summary>
        /// ファイルダウンロードを中止する
        /// </summary>
        public void CancelDownload()
        {
            lock (this)
            {
                if (this._thread != null)
                {
                    // The event is only set while a thread exists; a cancel before BeginDownload
                    // is not kept, because BeginDownload resets the event anyway.
                    this._cancelEvent.Set();
                }
            }
        }


        /// <summary>
        /// スレッドを待機する
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool Join(int timeout)
        {
            Thread scopedThread = null;
            lock (this)
            {
                // The thread is read under the lock and joined outside it, because DownloadCore
                // takes the same lock in its finally block and joining while holding it would
                // deadlock.
                scopedThread = this._thread;
            }
            // Returns true at once when no download is running.
            return (scopedThread == null) || scopedThread.Join(timeout);
        }
        /// <summary>
        /// スレッドを待機する（タイムアウトなし）
        /// </summary>
        /// <returns></returns>
        public bool Join()
        {
            return Join(Timeout.Infinite);
        }

        /// <summary>
        /// ファイルダウンロードスレッド
        /// </summary>
        private void DownloadCore()
        {
            Boolean hasError = false;

            try
            {
                #region ①「_failCount」をゼロに設定する
                // The failure count restarts with each BeginDownload run and is what the retry
                // limit is checked against.
                this._failCount = 0;
                #endregion

                #region ②「DownloaderStatus.Downloading」をイベントで通知する
                this.ModifyDownloaderStatus(DownloaderStatus.Downloading, this._failCount, false);
                #endregion

                #region ③「FileStream」オブジェクトを生成する
                // OpenOrCreate keeps existing bytes so they can be resumed; the stream is opened
                // for writing only.
                using (FileStream fileStream = new FileStream(this._path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    #region ④「_downloadedSize」にローカルファイルの長さを格納する
                    // A 4096-byte file left by an earlier run makes the first request ask for
                    // bytes from offset 4096 on.
                    this._downloadedSize = fileStream.Length;
                    #endregion

                    #region ⑤ ダウンロードステップ

                    Exception exBlock = null;
                    do
                    {
                        Boolean result = true;
                        try
                        {
                            if (this._failCount != 0)
                            {
                                // From the second attempt on, waits RetryDelay on the cancel
                                // event; a cancel ends the wait early, and TransferStream then
                                // writes nothing because it checks the event before each read.
                                this._cancelEvent.WaitOne(this._retryDelay, false);
                                // Reports Downloading again with the new failure count so
                                // listeners can show the retry.
                                this.ModifyDownloaderStatus(DownloaderStatus.Downloading, this._failCount, false);
                            }
                            this.TryDownloadBlock(fileStream);
                        }
                        catch (WebException webEx)
                        {
                            result = false;
                            if (webEx.Response is HttpWebResponse)
                            {
                                HttpWebResponse res = (HttpWebResponse)webEx.Response;
                                HttpStatusCode statusCode = res.StatusCode;
                                // The exception carries an open response, which is closed here
                                // once its status code has been read.
                                res.Close();
                                // 416 means the server has no bytes from the requested offset;
                                // this is taken as a complete file, and setting the total to the
                                // downloaded size ends the loop and leads to the hash check.
                                if (statusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                                {
                                    // _totalSizeをダウンロードされたサイズに書き換えて、正常終了とする
                                    this._totalSize = this._downloadedSize;
                                    // resultをtrueにして終了
                                    result = true;
                                }
                            }
                            exBlock = webEx;
                            this.DownloadExceptionStatus = webEx.Status;
                            // A proxy name resolution failure leaves the loop at once, without a
                            // retry or an error event, and ends as Failed.
                            if (webEx.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                            {
                                hasError = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other exception, including file I/O errors, counts as a failed
                            // attempt and is retried.
                            result = false;
                            exBlock = ex;
                        }

                        #region 失敗の場合：「_failCount」+ 1と「DownloaderError」イベント通知を行う
                        // Taken from the file after every attempt, successful or not, so bytes
                        // written before a failure are kept and the next attempt resumes after
                        // them.
                        this._downloadedSize = fileStream.Length;
                        if (!result)
                        {
                            // 失敗回数
                            this._failCount++;
                            if (this._downloaderErrorEventHandler != null)
                            {
                                this._downloaderErrorEventHandler(this, this._failCount, exBlock);
                            }
                        }
                        #endregion
                    } while (this.CanContinueDownload);//まだダウンロードを続ける場合：ダウンロードステップを行う
                    #endregion

                }
                #endregion
            }
            catch (Exception ex)
            {
                // Reached when the file cannot be opened or an event handler throws; the run is
                // then reported as Failed.
                hasError = true;
                if (this._downloaderErrorEventHandler != null)
                {
                    this._downloaderErrorEventHandler(this, this._failCount, ex);
                }
            }
            finally
            {
                lock (this)
                {
                    // Cleared before the final status event, so a handler can call BeginDownload
                    // again and IsRunning already reports false.
                    this._thread = null;
                }
                Trace.WriteLine("--- Downloaded ---");
                if (hasError)
                {
                    #region ⑪ もし「hasError」が真の場合は「_Failed_」状態でイベントを通知する
                    this.ModifyDownloaderStatus(DownloaderStatus.Failed, this._failCount, true);
                    #endregion
                }
                else
                {
                    // Finished or HashError only when the sizes match exactly; a cancel that
                    // arrives after the last byte still ends as Finished.
                    if (this._totalSize == this._downloadedSize)
                    {
                        // ハッシュチェック
                        if (IsValidHash() == false)
                        {
                            #region ⑧ 「IsValidHash」メソッドの結果が偽の場合は「_"HashError"」状態でイベントを通知する
                            this.ModifyDownloaderStatus(DownloaderStatus.HashError, this._failCount, true);
                            #endregion
                            Trace.WriteLine("--- HashError ---");
                        }
                        else
                        {
                            #region ⑥「IsValidHash」メソッドの結果が真の場合は「_Finished_」状態でイベントを通知する
                            this.ModifyDownloaderStatus(DownloaderStatus.Finished, this._failCount, true);
                            #endregion
                            Trace.WriteLine("--- Finished ---");
                        }
                    }
                    else
                    {
                        // When the sizes differ, cancel takes precedence, so a run that ran out of
                        // retries and was also cancelled reports Canceled.
                        if (this._cancelEvent.WaitOne(0, false))
                        {
                            #region ⑧⑩ 「_cancelEvent」の状態を０の処理単位で取得してシグナル状態である場合は「_Canceled_」状態でイベントを通知する
                            this.ModifyDownloaderStatus(DownloaderStatus.Canceled, this._failCount, true);
                            #endregion
                            Trace.WriteLine("--- Canceled ---");
                        }
                        else
                        {
                            #region ⑩「_cancelEvent」の状態を０の処理単位で取得したら非シグナル状態である場合は「_Failed_」状態でイベントを通知する
                            // Retries are used up, or the loop ended some other way without
                            // reaching the total.
                            this.ModifyDownloaderStatus(DownloaderStatus.Failed, this._failCount, true);
                            #endregion
                            Trace.WriteLine("--- Failed ---");
                        }
                    }
                }
            }
        }


        /// <summary>
        /// バイト配列単位で引数の指定したストリームへ保存を開始する
        /// </summary>
        /// <param name="fs"></param>
        private void TryDownloadBlock(FileStream fs)
        {
            // リクエスト作成
            WebRequest req = WebRequest.Create(this._uri);
            // The range starts at the current downloaded size; a server without resume support
            // answers 200 with the whole file.
            InitHttpRequest(req, this._downloadedSize);
            using (WebResponse res = req.GetResponse())
            {
                long begin = 0;
                // _totalSize is overwritten by every successful response.
                GetResponseSize(res, out begin, out _totalSize);
                // Truncates to where the server's data starts: a 206 answer starting at 4096 keeps
                // the first 4096 bytes, while a 200 answer gives begin 0 and empties the file so
                // the whole body is written again.
                fs.SetLength(begin);
                fs.Position = begin;
                // begin is advanced by each chunk, so progress reports carry absolute file
                // positions.
                TransferStream(res.GetResponseStream(), fs, ref begin);
            }
            // Flushed after the response is closed and before DownloadCore reads the file length.
            fs.Flush();
        }

        /// <summary>HTTP設定をリクエストに設定する</summary>
        /// <param name="req">設定を施すリクエスト</param>
        /// <param name="begin">レジュームの開始位置</param>
        private void InitHttpRequest(WebRequest req, long begin)
        {
            // FTP and other request types get none of these settings and no range, so
            // TryDownloadBlock always restarts them from offset 0.
            if (req is HttpWebRequest)
            {
                HttpWebRequest httpRequest = (HttpWebRequest)req;
                httpRequest.Timeout = this._requestTimeout;
                httpRequest.ReadWriteTimeout = this._readWriteTimeout;
                httpRequest.Proxy = this._proxy;
                // Both headers ask caches between client and server not to answer from a stored
                // copy.
                httpRequest.Headers.Add("Pragma", "no-cache");
                httpRequest.Headers.Add("Cache-Control", "no-cache");
                // AddRange(begin) sends an open-ended range from begin to the end of the file.
                httpRequest.AddRange(begin);
                // ----- HTTP1.0対応のため、KeepAliveを使用しない ------
                httpRequest.KeepAlive = false;
            }
        }

        /// <summary>ファイルの長さを取得（レジューム時は全体サイズ）する</summary>
        /// <param name="res">対象のレスポンス</param>
        /// <param name="begin">開始位置</param>
        /// <param name="total">合計サイズ</param>
        private static void GetResponseSize(WebResponse res, out long begin, out long total)
        {
            // ContentLength is the body length; for a 206 answer that is only the remaining part,
            // so it is replaced by the length after the slash.
            total = res.ContentLength;
            begin = 0;
            if (res is HttpWebResponse)
            {
                HttpWebResponse httpRes = (HttpWebResponse)res;
                if (httpRes.StatusCode == HttpStatusCode.PartialContent)
                {
                    String range = httpRes.GetResponseHeader("Content-Range");
                    Match m = Regex.Match(range, CONTENT_RANGE_MATCHING);
                    if (m.Groups["first"].Length > 0)
                    {
                        begin = Int64.Parse(m.Groups["first"].Value);
                    }
                    // When the length is "*", total stays the body's ContentLength.
                    if (m.Groups["len"].Length > 0)
                    {
                        total = Int64.Parse(m.Groups["len"].Value);
                    }
                }
            }
        }

        /// <summary>
        /// ストリームを転送する
        /// </summary>
        /// <param name="src">転送元ストリーム</param>
        /// <param name="dest">転送先ストリーム</param>
        /// <param name="size">サイズ</param>
        private void TransferStream(Stream src, Stream dest, ref long size)
        {
            int wNumRead = 0;

            // Cancel is polled before each read, so it takes effect within one chunk; a zero-byte
            // read marks the end of the stream.
            while (!this._cancelEvent.WaitOne(0, false)
                && (wNumRead = src.Read(this._buffer, 0, this._buffer.Length)) != 0)
            {
                dest.Write(this._buffer, 0, wNumRead);
                size += wNumRead;
                if (this._downloaderInProgressEventHandler != null)
                {
                    // size is the absolute file position, not the bytes received in this attempt.
                    this._downloaderInProgressEventHandler(this, size, this._totalSize);
                }
            }
        }

        /// <summary>ダウンロードステータスの変更通知する</summary>
        private void ModifyDownloaderStatus(DownloaderStatus status, int failCount, bool end)
        {
            // The field is set before the handlers run, so Status read inside a handler matches
            // the reported value.
            this._status = status;
            if (this._downloaderStatusChangedEventHandler != null)
            {
                this._downloaderStatusChangedEventHandler(this, status, failCount, end);
            }
        }

        #region CheckSum チェックサム
        private Boolean IsValidHash()
        {

            bool hashCheckOk = false;
            byte[] wHashValue = null;

            // With no expected hash, any file whose size matches the total is accepted.
            if (this._correctHash.Length == 0)
            {
                // 正しいハッシュ値オブジェクトが設定されていない
                return true;
            }
            // ここに来ている時点で、対象ファイルはダウンロード済み。(ファイル存在確認は不要)

            // ハッシュ値用配列確保
            bool wFlg = false;
            UInt32 wLen = 0;
            // The first call, with a null buffer, only asks for the length; the second fills an
            // array of that length.
            wFlg = GetMD5HashValue(this._path, null, out wLen);
            if ((wFlg == true) && (wLen > 0))
            {
                wHashValue = new byte[wLen];
                hashCheckOk = GetMD5HashValue(this._path, wHashValue, out wLen);
            }

            // A failure of either call, or a zero length, is reported as a hash mismatch.
            if (!hashCheckOk)
            {
                // ハッシュ値取得失敗
                return false;
            }

            // 文字列に変換 ("X2"は大文字)
            StringBuilder sb = new StringBuilder();
            // Builds uppercase hex with two characters per byte: 0x0A gives "0A" and 0xF3 gives
            // "F3".
            foreach (Byte b in wHashValue)
            {
                if (b < 0x10)
                {
                    sb.Append("0");     // 「0」と「F」を区別できるように
                }
                sb.Append(b.ToString("X"));
            }
            // 比較(大文字で)
            if (!this._correctHash.ToUpper().Equals(sb.ToString()))
            {
                // ハッシュ値取得失敗
                return false;
            }

            return true;
        }
        #endregion
    }

}
