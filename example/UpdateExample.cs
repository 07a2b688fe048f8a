/*
 * Runs an update check in one process: Main starts UpdateService as the server in a second
 * AppDomain and calls it through the proxy from InitializeClient. CheckUpdate fetches the update
 * information and then the module file that GetDownloadFilePath names, each through the blocking
 * Download. If that succeeds, Main derives the same path in its own domain and hands it to
 * Execute. The server is started before the first client call and stopped before its domain is
 * unloaded.
 */
using System;
using System.IO;
using DSS.UpdateManagerLibrary;

/// <summary>更新サービス側：別の AppDomain（サービスのプロセスの代わり）で InitializeServer に渡す IUpdateManager</summary>
public class UpdateService : IUpdateManager
{
    public const string ID = "UpdateExample";
    /// <summary>
    /// Statics are per AppDomain, so Start and Stop, both run in the service domain through
    /// DoCallBack, share this one instance.
    /// </summary>
    private static UpdateService _service = null;
    private readonly string _moduleFileUri;

    private UpdateService(string moduleFileUri)
    {
        _moduleFileUri = moduleFileUri;
    }

    public static void Start()
    {
        _service = new UpdateService((string)AppDomain.CurrentDomain.GetData("moduleFileUri"));
        UpdateManagerCommon.InitializeServer(_service, ID);
    }

    public static void Stop()
    {
        UpdateManagerCommon.UninitializeServer(_service);
    }

    public bool CheckUpdate(string packageName, string moduleName, string managementType, string currentVersion, string updateInfoUri, bool showConfirm, bool autoCheck)
    {
        // FindRemoteUpdata が読む一時フォルダに更新情報を取ってくる
        string infoPath = Path.Combine(Path.Combine(Path.GetTempPath(), @"Minoza\UpdateManager"), Path.GetFileName(new Uri(updateInfoUri).AbsoluteUri));
        // The Downloader resumes from an existing file's length, as the resume test shows, so an
        // old copy is removed to fetch the information afresh.
        File.Delete(infoPath);
        if (!Download(updateInfoUri, infoPath, string.Empty))
        {
            return false;
        }
        // Empty when no newer module matches; otherwise the path ends in that module's hash, so
        // its file name serves as the expected hash below.
        string modulePath = UpdateManagerCommon.GetDownloadFilePath(packageName, moduleName, managementType, currentVersion, updateInfoUri);
        return modulePath.Length > 0 && Download(_moduleFileUri, modulePath, Path.GetFileName(modulePath));
    }

    public bool Execute(string updataPath, string requestAppPath, string dssRestartSwitch)
    {
        Console.WriteLine("Execute(updataPath = '{0}', requestAppPath = '{1}', dssRestartSwitch = '{2}')", updataPath, requestAppPath, dssRestartSwitch);
        return File.Exists(updataPath);
    }

    private static bool Download(string uri, string path, string hash)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (Downloader downloader = new Downloader())
        {
            downloader.URI = uri;
            downloader.Path = path;
            downloader.CorrectHash = hash;
            // RetryCount 2 gives three attempts in the retry test, so this allows four.
            downloader.RetryCount = 3;
            downloader.RetryDelay = 1000;
            downloader.DownloaderStatusChanged += (sender, status, failCount, end) =>
                Console.WriteLine("{0}: {1} (failCount = {2}, end = {3})", uri, status, failCount, end);
            downloader.DownloaderInProgress += (sender, curSize, totalSize) =>
                Console.WriteLine("{0}: {1} / {2} bytes", uri, curSize, totalSize);
            downloader.DownloaderError += (sender, failCount, ex) =>
                Console.WriteLine("{0}: error {1}: {2}", uri, failCount, ex.Message);
            downloader.BeginDownload();
            downloader.Join();
            return downloader.Status == DownloaderStatus.Finished;
        }
    }
}

/// <summary>更新されるアプリケーション側：InitializeClient のプロキシで更新を確認し、実行する</summary>
public static class UpdateExample
{
    public static int Main(string[] args)
    {
        if (args.Length != 6)
        {
            Console.WriteLine("usage: UpdateExample <updateInfoUri> <moduleFileUri> <packageName> <moduleName> <managementType> <currentVersion>");
            return 1;
        }
        AppDomain domain = AppDomain.CreateDomain("UpdateService");
        domain.SetData("moduleFileUri", args[1]);
        domain.DoCallBack(UpdateService.Start);

        IUpdateManager client = UpdateManagerCommon.InitializeClient(UpdateService.ID, 10000);
        bool updated = client.CheckUpdate(args[2], args[3], args[4], args[5], args[0], false, false);
        Console.WriteLine("CheckUpdate: {0}", updated);
        bool executed = false;
        if (updated)
        {
            // Both domains share the temp folder, so this reads the same information the server
            // fetched and gives the path it filled.
            string path = UpdateManagerCommon.GetDownloadFilePath(args[2], args[3], args[4], args[5], args[0]);
            Console.WriteLine("GetDownloadFilePath: {0}", path);
            executed = client.Execute(path, "", "");
            Console.WriteLine("Execute: {0}", executed);
        }

        domain.DoCallBack(UpdateService.Stop);
        UpdateManagerCommon.UninitializeClient(client);
        AppDomain.Unload(domain);
        // Exit code 0 only when an update was fetched and Execute found the file.
        return updated && executed ? 0 : 1;
    }
}
