/*
 * Tests Downloader against a local HttpListener that serves a fixed 50,000-byte body from the
 * offset in its Range header. Each Run subscribes to the download events, waits for the status
 * flagged as the end and records what it saw, while _ranges records what the server was asked.
 * Cases cover whole, resumed and already complete files, a file over 2 GiB, a wrong hash, retries
 * on 404 and cancelling a slow transfer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using DSS.UpdateManagerLibrary;
using Xunit;

public class DownloaderTests : IDisposable
{
    readonly byte[] _data = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7 % 251)).ToArray();
    /// <summary>
    /// GetTempFileName creates an empty file, which is why the 404 test finds zero bytes there.
    /// </summary>
    readonly string _path = Path.GetTempFileName();
    readonly HttpListener _listener = new HttpListener();
    readonly List<string> _ranges = new List<string>();
    readonly string _url;
    /// <summary>
    /// Pause after each 1000-byte chunk; set by the cancel test and read by the server thread.
    /// </summary>
    int _chunkDelay;

    // 127.0.0.1 の空きポートで、"Range: bytes=N-" に 206 / 416 で答える HTTP サーバー
    public DownloaderTests()
    {
        // Binding port 0 lets the system pick a free port, which is then released for HttpListener
        // to claim.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        _listener.Prefixes.Add(_url);
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Dispose closes the listener, making GetContext throw and this thread end.
            try { context = _listener.GetContext(); } catch (Exception) { return; }
            HttpListenerResponse response = context.Response;
            string range = context.Request.Headers["Range"];
            lock (_ranges) { _ranges.Add(range); }
            // "bytes=12345-" becomes 12345; with no Range header the whole body is sent from 0,
            // still as a 206.
            long from = range == null ? 0 : long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
            try
            {
                if (context.Request.Url.AbsolutePath != "/module.bin")
                {
                    response.StatusCode = 404;
                }
                else if (from >= _data.Length)
                {
                    // A request for "bytes=50000-" or beyond gets 416, which the complete-file and
                    // 2 GiB cases expect to end as Finished.
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + _data.Length);
                }
                else
                {
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, _data.Length - 1, _data.Length));
                    response.ContentLength64 = _data.Length - from;
                    for (long at = from; at < _data.Length; at += 1000)
                    {
                        response.OutputStream.Write(_data, (int)at, (int)Math.Min(1000, _data.Length - at));
                        Thread.Sleep(_chunkDelay);
                    }
                }
                response.Close();
            }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        _listener.Close();
        File.Delete(_path);
    }

    string Md5(byte[] data)
    {
        using (MD5 md5 = MD5.Create())
        {
            // Uppercase hex without dashes; the first case passes it lowercased, so the hash check
            // ignores case.
            return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
        }
    }

    // ダウンロードを最後まで行い、通知されたステータス・進捗・エラー回数を記録する
    class Run
    {
        public readonly List<string> Statuses = new List<string>();
        public long LastProgress, LastTotal;
        public int Errors;
        readonly ManualResetEvent _ended = new ManualResetEvent(false);
        readonly ManualResetEvent _progressed = new ManualResetEvent(false);

        public Run(Downloader downloader, bool cancelOnProgress = false)
        {
            downloader.DownloaderStatusChanged += (sender, status, failCount, end) =>
            {
                Statuses.Add(status + (end ? "(end)" : ""));
                if (end) { _ended.Set(); }
            };
            downloader.DownloaderInProgress += (sender, curSize, totalSize) =>
            {
                LastProgress = curSize;
                LastTotal = totalSize;
                _progressed.Set();
            };
            downloader.DownloaderError += (sender, failCount, ex) => Errors++;
            downloader.BeginDownload();
            if (cancelOnProgress)
            {
                // Cancelling only after the first progress event ensures the transfer has started.
                Assert.True(_progressed.WaitOne(10000));
                downloader.CancelDownload();
            }
            Assert.True(_ended.WaitOne(20000));
            Assert.True(downloader.Join(10000));
            downloader.Dispose();
        }
    }

    Downloader NewDownloader(string name, string hash)
    {
        return new Downloader { URI = _url + name, Path = _path, CorrectHash = hash, Proxy = null };
    }

    [Fact]
    public void DownloadsWholeResumedAndCompleteFilesAndChecksTheirHash()
    {
        Run whole = new Run(NewDownloader("module.bin", Md5(_data).ToLower()));
        Assert.Equal(new[] { "Downloading", "Finished(end)" }, whole.Statuses);
        Assert.Equal(_data, File.ReadAllBytes(_path));
        Assert.Equal(_data.Length, whole.LastProgress);
        Assert.Equal(_data.Length, whole.LastTotal);

        File.WriteAllBytes(_path, _data.Take(12345).ToArray());
        Run resumed = new Run(NewDownloader("module.bin", Md5(_data)));
        Assert.Equal("Finished(end)", resumed.Statuses.Last());
        Assert.Equal(_data, File.ReadAllBytes(_path));
        // The partial 12,345-byte file makes the request start at its length.
        Assert.Equal("bytes=12345-", _ranges.Last());

        Run complete = new Run(NewDownloader("module.bin", Md5(_data)));
        Assert.Equal("Finished(end)", complete.Statuses.Last());
        Assert.Equal(0, complete.Errors);
        Assert.Equal(_data, File.ReadAllBytes(_path));
        // A file already 50,000 bytes long is requested from its end, gets 416, and still finishes
        // without an error.
        Assert.Equal("bytes=50000-", _ranges.Last());

        // 2 GiB を超える途中のファイルも、その長さから再開を求める
        using (FileStream partial = File.OpenWrite(_path)) { partial.SetLength(int.MaxValue + 12346L); }
        Run large = new Run(NewDownloader("module.bin", ""));
        Assert.Equal("Finished(end)", large.Statuses.Last());
        // int.MaxValue + 12346 = 2147495993, so the length is sent as a long, not cut to 32 bits.
        Assert.Equal("bytes=2147495993-", _ranges.Last());

        File.Delete(_path);
        Run wrongHash = new Run(NewDownloader("module.bin", Md5(new byte[] { 1 })));
        // A mismatched hash keeps the fully downloaded bytes on disk.
        Assert.Equal("HashError(end)", wrongHash.Statuses.Last());
        Assert.Equal(_data, File.ReadAllBytes(_path));
    }

    [Fact]
    public void RetriesAMissingFileThenFails()
    {
        Downloader downloader = NewDownloader("absent.bin", "");
        downloader.RetryCount = 2;
        Run run = new Run(downloader);
        // RetryCount 2 means one try plus two retries: three errors and three requests.
        Assert.Equal(3, run.Errors);
        Assert.Equal(3, _ranges.Count);
        Assert.Equal("Failed(end)", run.Statuses.Last());
        Assert.Empty(File.ReadAllBytes(_path));
    }

    [Fact]
    public void CancelDuringASlowTransferEndsCanceled()
    {
        // At 50 ms per 1000 bytes the body takes about 2.5 s, leaving time to cancel midway.
        _chunkDelay = 50;
        Run run = new Run(NewDownloader("module.bin", ""), cancelOnProgress: true);
        Assert.Equal("Canceled(end)", run.Statuses.Last());
        long length = new FileInfo(_path).Length;
        Assert.True(0 < length && length < _data.Length);
    }
}
