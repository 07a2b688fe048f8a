/*
 * Checks which module GetDownloadFilePath picks from update information written to the folder it
 * reads, and that the call writes its line to the shared log file.
 */
using System;
using System.IO;
using DSS.DSSLogger;
using DSS.UpdateManagerLibrary;
using Xunit;

public class UpdateManagerCommonTests
{
    // FindRemoteUpdata が読む場所（UpdateManagerCommon.TemporaryPath）に更新情報を置き、その URI を返す
    static string WriteUpdateInformation(string xml)
    {
        string folder = Path.Combine(Path.GetTempPath(), @"Minoza\UpdateManager");
        Directory.CreateDirectory(folder);
        // Only the file name links this file to the returned URI; a GUID name keeps tests apart.
        string name = Guid.NewGuid().ToString("N") + ".xml";
        File.WriteAllText(Path.Combine(folder, name), xml);
        return "http://127.0.0.1/updates/" + name;
    }

    [Fact]
    public void GetDownloadFilePathPicksTheNewestVersionAboveTheCurrentOne()
    {
        string uri = WriteUpdateInformation(
            "<UpdateInformation>" +
            "<Package Name=\"Other\"><Module Name=\"Main\" ManagementType=\"Standalone\" Version=\"9.0\" Hash=\"OTHERPACKAGE\"/></Package>" +
            "<Package Name=\"Pkg\">" +
            "<Module Name=\"Main\" ManagementType=\"Standalone\" Version=\"1.9.0.0\" Hash=\"V19\"/>" +
            "<Module Name=\"Main\" ManagementType=\"Standalone\" Version=\"1.10.0.0\" Hash=\"V110\"/>" +
            "<Module Name=\"Main\" ManagementType=\"Standalone\" Version=\"1.2\" Hash=\"V12\"/>" +
            "<Module Name=\"Main\" ManagementType=\"Workgroup\" Version=\"5.0\" Hash=\"GROUP\"/>" +
            "<Module Name=\"Sub\" ManagementType=\"Standalone\" Version=\"7.0\" Hash=\"SUB\"/>" +
            "</Package></UpdateInformation>");

        // The result is the base folder, then the package, then the chosen module's hash.
        string expected = Path.Combine(Path.Combine(UpdateManagerCommon.FirmwareUpdataBasePath, "Pkg"), "V110");
        Assert.Equal(expected, UpdateManagerCommon.GetDownloadFilePath("Pkg", "Main", "Standalone", "1.9.65535", uri));
        // Only versions strictly above the current one count, so 1.10 itself gives "".
        Assert.Equal("", UpdateManagerCommon.GetDownloadFilePath("Pkg", "Main", "Standalone", "1.10", uri));
        Assert.Equal("", UpdateManagerCommon.GetDownloadFilePath("Pkg", "Main", "None", "0.0", uri));
        // No information file under that name also gives "".
        Assert.Equal("", UpdateManagerCommon.GetDownloadFilePath("Pkg", "Main", "Standalone", "0.0", "http://127.0.0.1/updates/absent.xml"));
    }

    [Fact]
    public void LibraryCallsLeaveTheirLineInTheLogFile()
    {
        // A unique package name ensures the line found was written by this call.
        string packageName = "LoggedPackage-" + Guid.NewGuid().ToString("N");
        UpdateManagerCommon.GetDownloadFilePath(packageName, "Main", "Standalone", "1.0", "http://127.0.0.1/updates/absent.xml");

        Assert.Contains(File.ReadAllLines(LogManager.LogFilePath), line =>
            line.Contains("\tSAMURAI\tUpdateManagerCommon\tGetDownloadFilePath\t") && line.Contains("packageName = '" + packageName + "'"));
    }
}
