using System.Data;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace prireLio.Tests
{
    public class PartsTests
    {
        private static string TempDir()
        {
            string strDir = Path.Combine(Path.GetTempPath(), "prireLio-" + Path.GetRandomFileName());
            Directory.CreateDirectory(strDir);
            return strDir;
        }

        [Fact]
        public void RequestGivesItsNameAndArgumentsWithEscapedXmlUnescaped()
        {
            // The second argument's tag is number, and it is still collected. Entities come back
            // as markup.
            string strRequest = "<invoke name=\"sendProBtnInfo\" returntype=\"xml\"><arguments><string>&lt;Table&gt;&lt;resID&gt;1&lt;/resID&gt;&lt;/Table&gt;</string><number>2</number></arguments></invoke>";
            Assert.Equal("sendProBtnInfo", pubfunc.getFuncName(strRequest));
            Assert.Equal(new[] { "<Table><resID>1</resID></Table>", "2" }, pubfunc.getArgArray(strRequest));
        }

        [Fact]
        public void XmlRowsRoundTripAndTextWithoutRowsGivesNull()
        {
            DataTable dt = pubfunc.getDtFromXMLString("<xml><Table><resID>1</resID><resState/></Table></xml>");
            // The empty resState element becomes a column that can be set and written back.
            dt.Rows[0]["resState"] = "exist";
            Assert.Equal("<NewDataSet><Table><resID>1</resID><resState>exist</resState></Table></NewDataSet>", pubfunc.ConvertDataTableToXML(dt));
            // An empty root and text that is not XML both give null rather than an exception.
            Assert.Null(pubfunc.getDtFromXMLString("<xml></xml>"));
            Assert.Null(pubfunc.getDtFromXMLString("no xml"));
        }

        [Fact]
        public void EncryptedChineseTextDecryptsBack()
        {
            string strSecret = pubfunc.Encrypt("下载设置");
            Assert.NotEqual("下载设置", strSecret);
            Assert.Equal("下载设置", pubfunc.Decrypt(strSecret));
        }

        [Fact]
        public void UnzipOverwritesFilesAlreadyThere()
        {
            string strDir = TempDir();
            string strZip = Path.Combine(strDir, "file.zip");
            using (ZipArchive za = ZipFile.Open(strZip, ZipArchiveMode.Create))
            using (StreamWriter sw = new StreamWriter(za.CreateEntry("res/a.txt").Open()))
            {
                sw.Write("new");
            }
            // The file already exists with other content, so the result shows it was overwritten.
            Directory.CreateDirectory(Path.Combine(strDir, "7", "res"));
            File.WriteAllText(Path.Combine(strDir, "7", "res", "a.txt"), "old");
            pubfunc.getFileUnzip(strZip, Path.Combine(strDir, "7"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(strDir, "7", "res", "a.txt")));
            Directory.Delete(strDir, true);
        }

        [Fact]
        public void FreshDatabaseGetsTheSchemaAndTakesTheClientsSql()
        {
            string strDir = TempDir();
            Directory.CreateDirectory(Path.Combine(strDir, "files"));
            // A new database takes its schema from the GXFS.sql next to it.
            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "files", "GXFS.sql"), Path.Combine(strDir, "files", "GXFS.sql"));
            // The path has backslashes, as the client writes it.
            SQLiteDBHelper db = new SQLiteDBHelper(strDir + @"\files\GXFS.db");
            Assert.Equal(1, db.ExecuteNonQuery("insert into tbOrder(proOrderNo,proIDNo,proName,proLastOpenDate,proLastOpenTime) values(1,'8','n','2026-12-13','20:00')"));
            db.ExecuteNonQuery("insert into TbProduct(proID,resPath,proURL,proIsDown) values('7','7','u7',0),('9','9','u9',1)");
            // The stored 0 matches false.
            DataTable dt = db.SelDt("select resPath,proURL from tbProduct where proIsDown = false;");
            Assert.Equal("7", ((DataRow)Assert.Single(dt.Rows))["resPath"]);
            Directory.Delete(strDir, true);
        }

        /// <summary>
        /// Only the last progress report is kept, and the wait for completion lasts 30 seconds at
        /// most.
        /// </summary>
        private static DownloadCompletedEventArgs Download(string strURL, string strFileName, ref string strPercent)
        {
            string strSeen = null;
            DownloadCompletedEventArgs done = null;
            ManualResetEvent ev = new ManualResetEvent(false);
            DownloadHelper dh = new DownloadHelper();
            dh.DownloadProgressChanged += (sender, e) => strSeen = e.strID + ":" + e.strPercent;
            dh.DownloadFileCompleted += (sender, e) => { done = e; ev.Set(); };
            dh.DownloadFile(strURL, strFileName, "7");
            Assert.True(ev.WaitOne(30000));
            strPercent = strSeen;
            return done;
        }

        [Fact]
        public void DownloadWritesTheFileAndHandsBackItsId()
        {
            string strDir = TempDir();
            File.WriteAllBytes(Path.Combine(strDir, "src.zip"), new byte[100000]);
            string strPercent = null;
            // A file URI lets WebClient read a local file with no server.
            DownloadCompletedEventArgs done = Download(new System.Uri(Path.Combine(strDir, "src.zip")).AbsoluteUri, Path.Combine(strDir, "got.zip"), ref strPercent);
            Assert.Null(done.strErr);
            Assert.Equal("7", done.strID);
            // The last report is 100 percent, carrying ID 7.
            Assert.Equal("7:100", strPercent);
            Assert.Equal(100000, new FileInfo(Path.Combine(strDir, "got.zip")).Length);
            Directory.Delete(strDir, true);
        }

        [Fact]
        public void FailedDownloadGivesItsError()
        {
            string strDir = TempDir();
            string strPercent = null;
            // With no source file, an error message comes back, and the ID is still passed.
            DownloadCompletedEventArgs done = Download(new System.Uri(Path.Combine(strDir, "none.zip")).AbsoluteUri, Path.Combine(strDir, "got.zip"), ref strPercent);
            Assert.NotNull(done.strErr);
            Assert.Equal("7", done.strID);
            Directory.Delete(strDir, true);
        }
    }
}
