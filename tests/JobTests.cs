using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

namespace prireLio.Tests
{
    // Each job through the running program; the class runs its tests one at a time on the shared X display.
    public class JobTests
    {
        /// <summary>
        /// The entry's content is its own name, so tests can check what was unzipped.
        /// </summary>
        private static void Zip(string strZip, string strEntry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(strZip));
            using (ZipArchive za = ZipFile.Open(strZip, ZipArchiveMode.Create))
            using (StreamWriter sw = new StreamWriter(za.CreateEntry(strEntry).Open()))
            {
                sw.Write(strEntry);
            }
        }

        private static SQLiteDBHelper Db(ClientRun run)
        {
            // This is the client's database in the copied folder. It gets the schema on first open
            // if it is absent.
            return new SQLiteDBHelper(Path.Combine(run.AppDir, "files", "GXFS.db"));
        }

        [Fact]
        public void StartUpReplacesAChangedLauncher()
        {
            using (ClientRun run = new ClientRun())
            {
                Directory.CreateDirectory(Path.Combine(run.PortalDir, "update"));
                File.WriteAllText(Path.Combine(run.PortalDir, "update", "gxStart.exe"), "launcher 2");
                // The local launcher differs from the served one, so startup must replace it.
                File.WriteAllText(Path.Combine(run.AppDir, "gxStart.exe"), "launcher 1");
                run.Start();
                // This is polled because the replacement happens while the client runs.
                ClientRun.Until(() => File.Exists(Path.Combine(run.AppDir, "gxStart.exe")) && File.ReadAllText(Path.Combine(run.AppDir, "gxStart.exe")) == "launcher 2", "launcher replaced");
            }
            using (ClientRun run = new ClientRun())
            {
                Directory.CreateDirectory(Path.Combine(run.PortalDir, "update"));
                File.WriteAllText(Path.Combine(run.PortalDir, "update", "gxStart.exe"), "launcher 2");
                // The portal has already published the size and MD5 of "launcher 2", so the
                // changed file fails the check. The test expects an error log and no launcher
                // left.
                run.Start(true, () => File.WriteAllText(Path.Combine(run.PortalDir, "update", "gxStart.exe"), "launcher 2, cut"));
                Assert.Contains(";UpdateSysError:", ClientRun.WaitLine(run.PortalLines, "NSName:"));
                Assert.False(File.Exists(Path.Combine(run.AppDir, "gxStart.exe")));
            }
        }

        [Fact]
        public void StartUpWithThePortalDownWarnsAndQuits()
        {
            using (ClientRun run = new ClientRun())
            {
                run.Start(false);
                // With no portal, the client must show this dialog and quit once it is answered.
                run.AnswerDialog("提示信息");
                Assert.True(run.Exited());
            }
        }

        [Fact]
        public void WindowOpensMaximisedAndWinMinMinimises()
        {
            using (ClientRun run = new ClientRun())
            {
                run.Start();
                run.Send("getValueSetName");
                // The reply ends with the screen size, e.g. ...'1024','768') gives "1024x768".
                Match screen = Regex.Match(ClientRun.WaitLine(run.ClientLines, "json("), "'(\\d+)','(\\d+)'\\)$");
                string strSize = screen.Groups[1].Value + "x" + screen.Groups[2].Value;
                ClientRun.Until(() => ClientRun.Shell("xdotool search --onlyvisible --name 'V1$' getwindowgeometry").Contains("Geometry: " + strSize), "maximised to " + strSize);
                run.Send("WinMin");
                // Empty output means no visible window has a title ending in V1.
                ClientRun.Until(() => ClientRun.Shell("xdotool search --onlyvisible --name 'V1$'") == "", "minimised");
            }
        }

        [Fact]
        public void ShutDownLogsTheUserOutAndQuits()
        {
            using (ClientRun run = new ClientRun())
            {
                run.Start();
                run.Send("setProInfoDown", "u1", "s1");
                run.Send("Shut_down");
                run.AnswerDialog("提示信息");
                // The log line carries the two values given to setProInfoDown.
                Assert.Equal("2;u1;s1", ClientRun.WaitLine(run.PortalLines, "2;"));
                Assert.True(run.Exited());
            }
        }

        [Fact]
        public void ProOpenAnswersOnlyWhileSignedIn()
        {
            using (ClientRun run = new ClientRun())
            {
                Db(run).ExecuteNonQuery("insert into TbProduct(proID,proFolder,proFile,proIsDown) values('7','7','game',1)");
                run.Start();
                // Sent before sign-in, this request must write nothing. Next takes lines in order,
                // so the first line checked must come from the third request.
                run.Send("ProOpen", "b7", "7", "d");
                run.Send("setProInfoDown", "u1", "s1");
                run.Send("ProOpen", "b7", "7", "d");
                // Product 8 is not in TbProduct, and its reply is '1'.
                run.Send("ProOpen", "b8", "8", "d");
                Assert.Equal("ProBtnChangeHandler('b7','usible')", ClientRun.Next(run.ClientLines));
                Assert.Equal("ProBtnChangeHandler('b8','1')", ClientRun.Next(run.ClientLines));
                run.Send("delProInfoDown");
                // After delProInfoDown, ProOpen must be silent again. The json line coming next
                // proves nothing came in between.
                run.Send("ProOpen", "b7", "7", "d");
                run.Send("getValueSetName");
                Assert.StartsWith("json(", ClientRun.Next(run.ClientLines));
            }
        }

        [Fact]
        public void AddedResourceIsDownloadedAndUnzipped()
        {
            using (ClientRun run = new ClientRun())
            {
                Zip(Path.Combine(run.PortalDir, "res", "9", "pkg", "file.zip"), "note.txt");
                run.Start();
                run.Send("setResInfoDown");
                run.Send("addResource", "9");
                // 'waiting' comes first, and '1' only after the package is unzipped.
                Assert.Equal("Res_BtnDownLoadedHandler('9','waiting')", ClientRun.Next(run.ClientLines));
                ClientRun.WaitLine(run.ClientLines, "Res_BtnDownLoadedHandler('9','1')");
                // The package is unzipped under files/<resource id>/<folder name>/.
                Assert.Equal("note.txt", File.ReadAllText(Path.Combine(run.AppDir, "files", "9", "pkg", "note.txt")));
                // The path uses backslashes, as the page sends it.
                run.Send("setproBtnExist", "1", @"9\pkg\file.zip", "9");
                Assert.Equal("setBtnState('exist')", ClientRun.Next(run.ClientLines));
            }
        }

        [Fact]
        public void ProductQueueDownloadsUnzipsAndSendsTheState()
        {
            using (ClientRun run = new ClientRun())
            {
                Zip(Path.Combine(run.PortalDir, "pro", "7", "file.zip"), "note.txt");
                // The host is reached only through http_proxy. The portal takes the first path
                // segment ("ITMM/") as the site, so "pro/7/file.zip" is read from PortalDir.
                Db(run).ExecuteNonQuery("insert into TbProduct(proID,proFolder,proFile,resPath,proURL,proIsDown) values('7','7','game','7','http://portal.example/ITMM/pro/7/file.zip',0)");
                run.Start();
                run.Send("setProInfoDown", "u1", "s1");
                ClientRun.WaitLine(run.ClientLines, "CnsleBtnDownLoadingHandler('7',");
                // Progress lines come before the ready state, which WaitLine would otherwise skip
                // past.
                Assert.Equal("ProBtnChangeHandler('resource://7','usible')", ClientRun.WaitLine(run.ClientLines, "ProBtnChangeHandler"));
                Assert.True(File.Exists(Path.Combine(run.AppDir, "files", "7", "note.txt")));
                DataTable dt = Db(run).SelDt("select resState from TbProduct where proID = '7'");
                Assert.Equal(1, dt.Rows.Count);
                Assert.Equal("exist", dt.Rows[0][0]);
            }
        }

        [Fact]
        public void ProOpenPlusRecordsEachOpenInOrder()
        {
            using (ClientRun run = new ClientRun())
            {
                run.Start();
                run.Send("proOpenPlus", "8", "n8", "2026-12-13", "20:00");
                run.Send("proOpenPlus", "8", "n8", "2026-12-13", "20:01");
                // The reply to this request acts as a barrier: the test relies on requests being
                // handled in order before it reads the table.
                run.Send("getValueSetName");
                ClientRun.WaitLine(run.ClientLines, "json(");
                DataTable dt = Db(run).SelDt("select proOrderNo,proLastOpenTime from tbOrder order by proOrderNo");
                Assert.Equal(2, dt.Rows.Count);
                // The second open is numbered 2 and keeps its own time.
                Assert.Equal("2:20:01", dt.Rows[1][0] + ":" + dt.Rows[1][1]);
            }
        }

        [Fact]
        public void SendProBtnInfoFillsTheResourceStates()
        {
            using (ClientRun run = new ClientRun())
            {
                // Resource 5 has state 1, while resource 6 is unknown and must come back empty.
                Db(run).ExecuteNonQuery("insert into tbResource(resID,resState) values('5','1')");
                run.Start();
                run.Send("sendProBtnInfo", "<Table><resID>5</resID><resState/></Table><Table><resID>6</resID><resState/></Table>");
                Assert.Equal("json('<NewDataSet><Table><resID>5</resID><resState>1</resState></Table><Table><resID>6</resID><resState></resState></Table></NewDataSet>')", ClientRun.Next(run.ClientLines));
            }
        }

        [Fact]
        public void DownloadSettingsAreSavedAndReadWithTheirNames()
        {
            using (ClientRun run = new ClientRun())
            {
                // Names are stored encoded with pubfunc.Encrypt, and the reply shows them decoded.
                Db(run).ExecuteNonQuery("insert into tbProSet(proSetName,proDownMode,proSetSort) values('" + pubfunc.Encrypt("白天") + "',0,1),('" + pubfunc.Encrypt("夜间") + "',1,2)");
                run.Start();
                run.Send("setValueSet", "3", "白天", "0", "1");
                run.Send("getValueSetName");
                Assert.Contains("<NewDataSet><Table><proSetName>夜间</proSetName><proDownMode>0</proDownMode></Table><Table><proSetName>白天</proSetName><proDownMode>1</proDownMode></Table></NewDataSet>", ClientRun.Next(run.ClientLines));
            }
        }

        [Fact]
        public void DialogsShowAndConfirmedCloseIsPassedOn()
        {
            using (ClientRun run = new ClientRun())
            {
                run.Start();
                run.Send("showMsg", "你好");
                // Each dialog is answered before the next request; only the confirmed close gives
                // a line.
                run.AnswerDialog("提示信息");
                run.Send("ProCloseConfirm", "p1", "关闭？");
                run.AnswerDialog("提示信息");
                Assert.Equal("tipsBetaWindow('p1')", ClientRun.Next(run.ClientLines));
            }
        }

        [Fact]
        public void NetMessageIsLoggedAtThePortal()
        {
            using (ClientRun run = new ClientRun())
            {
                run.Start();
                run.Send("setNetMessage", "网络 ok");
                // The prefix includes the message's first character so other NSName: lines are
                // skipped.
                Assert.Equal("NSName:网络 ok", ClientRun.WaitLine(run.PortalLines, "NSName:网"));
            }
        }

        [Fact]
        public void DeleteJobsRemoveTheFolderAndThePackage()
        {
            using (ClientRun run = new ClientRun())
            {
                string strOld = Path.Combine(run.PortalDir, "old");
                string strPro = Path.Combine(run.PortalDir, "pro");
                Directory.CreateDirectory(strOld);
                Directory.CreateDirectory(strPro);
                File.WriteAllText(Path.Combine(strPro, "file.zip"), "zip");
                run.Start();
                // ProRemove must delete the whole folder. ProDelPath must delete only file.zip and
                // keep its folder.
                run.Send("ProRemove", strOld);
                run.Send("ProDelPath", strPro);
                ClientRun.Until(() => Directory.Exists(strOld) == false && File.Exists(Path.Combine(strPro, "file.zip")) == false, "deleted");
                Assert.True(Directory.Exists(strPro));
            }
        }

        [Fact]
        public void KeypadSendsTheTypedNumberAndEscCancels()
        {
            using (ClientRun run = new ClientRun())
            {
                run.Start();
                run.Send("getValueSetName");
                ClientRun.WaitLine(run.ClientLines, "json(");
                // --sync waits for focus before the keys are sent. Escape comes after Return, so
                // its line comes second.
                ClientRun.Shell("xdotool search --name 'V1$' windowfocus --sync key F1 4 2 Return Escape");
                Assert.Equal("setPOPInputNo('42')", ClientRun.Next(run.ClientLines));
                Assert.Equal("CancelInput()", ClientRun.Next(run.ClientLines));
            }
        }
    }
}
