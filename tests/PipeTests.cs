/*
 * Tests the pipe link between InitializeClient and InitializeServer across AppDomains. ServerSide
 * lives in a second domain and returns answers that depend on its arguments, so each call shows
 * both that the arguments arrived intact, including non-ASCII text, spaces and backslashes, and
 * that the result came back. A raw NamedPipeMethod then checks the wire format and the
 * DoneReceiving handshake, and a client with no server must return false.
 */
using System;
using DSS.UpdateManagerLibrary;
using Xunit;

public class PipeTests
{
    // 別の AppDomain（更新サービスのプロセスの代わり）で InitializeServer に渡す IUpdateManager
    public class ServerSide : MarshalByRefObject, IUpdateManager
    {
        /// <summary>
        /// Set in the server's domain; the test reads it through the remoting proxy, as ServerSide
        /// derives from MarshalByRefObject.
        /// </summary>
        public string Received;

        public bool Start(string id)
        {
            return UpdateManagerCommon.InitializeServer(this, id);
        }

        public void Stop()
        {
            UpdateManagerCommon.UninitializeServer(this);
        }

        public bool CheckUpdate(string packageName, string moduleName, string managementType, string currentVersion, string updateInfoUri, bool showConfirm, bool autoCheck)
        {
            Received = string.Join("|", packageName, moduleName, managementType, currentVersion, updateInfoUri, showConfirm, autoCheck);
            // True only for unequal flags, so the two calls below expect opposite results.
            return showConfirm != autoCheck;
        }

        public bool Execute(string updataPath, string requestAppPath, string dssRestartSwitch)
        {
            Received = string.Join("|", updataPath, requestAppPath, dssRestartSwitch);
            // The first call's path is longer than "stop.exe", giving true; "" against "x" gives
            // false.
            return updataPath.Length > requestAppPath.Length;
        }
    }

    [Fact]
    public void ClientCallsReachTheServerInAnotherDomainAndReturnItsAnswers()
    {
        // A fresh id per run keeps the pipe name from clashing with other runs.
        string id = Guid.NewGuid().ToString("N");
        // Passing the current setup lets the new domain load this test assembly.
        AppDomain domain = AppDomain.CreateDomain("UpdateService", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            ServerSide server = (ServerSide)domain.CreateInstanceAndUnwrap(typeof(ServerSide).Assembly.FullName, typeof(ServerSide).FullName);
            Assert.True(server.Start(id));
            IUpdateManager client = UpdateManagerCommon.InitializeClient(id, 5000);

            Assert.True(client.CheckUpdate("パッケージ A", "Main", "Standalone", "1.2.0.0", "ftp://127.0.0.1/a b/update.xml", true, false));
            Assert.Equal("パッケージ A|Main|Standalone|1.2.0.0|ftp://127.0.0.1/a b/update.xml|True|False", server.Received);
            Assert.False(client.CheckUpdate("P", "M", "Workgroup", "2.0", "http://127.0.0.1/u.xml", true, true));
            Assert.Equal("P|M|Workgroup|2.0|http://127.0.0.1/u.xml|True|True", server.Received);
            Assert.True(client.Execute(@"C:\Update\パッケージ\ABCDEF", "stop.exe", "restart.exe -s"));
            Assert.Equal(@"C:\Update\パッケージ\ABCDEF|stop.exe|restart.exe -s", server.Received);
            Assert.False(client.Execute("", "x", ""));

            // 応答を読んだクライアントが受信完了を知らせるまで、サーバーは次の要求を待ち受けない
            Assert.True(UpdateManagerCommon.WaitForReady(id, 5000));
            NamedPipeMethod raw = new NamedPipeMethod();
            raw.ConnectTo("Minoza-DSS-UpdateManager-" + id);
            // The method name and each argument end in a newline; "ab" is longer than "c", so
            // Execute answers "True\n".
            raw.Write("Execute\nab\nc\n");
            Assert.Equal("True\n", raw.Read());
            Assert.False(UpdateManagerCommon.WaitForReady(id, 1000));
            UpdateManagerCommon.DoneReceiving(id);
            Assert.True(UpdateManagerCommon.WaitForReady(id, 5000));
            raw.Close();

            server.Stop();
            UpdateManagerCommon.UninitializeClient(client);
        }
        finally
        {
            // Unloaded even when an assertion fails, taking the server with it.
            AppDomain.Unload(domain);
        }
    }

    [Fact]
    public void ClientOfAnIdThatNoServerServesAnswersFalseAfterItsTimeout()
    {
        IUpdateManager client = UpdateManagerCommon.InitializeClient(Guid.NewGuid().ToString("N"), 300);
        Assert.False(client.CheckUpdate("P", "M", "Standalone", "1.0", "http://127.0.0.1/u.xml", false, false));
        Assert.False(client.Execute("a", "b", "c"));
        UpdateManagerCommon.UninitializeClient(client);
    }
}
