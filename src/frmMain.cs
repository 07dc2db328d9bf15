using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace prireLio
{
    /// <summary>
    /// Borderless full-screen window hosting the Flash movie. It answers the movie's calls and
    /// keeps local state in GXFS.db. It runs one product and one resource download at a time and
    /// checks for an updated file in the background.
    /// </summary>
    public class frmMain : Form
    {
        private string cstrSite;
        private SQLiteDBHelper cdb;
        private DownloadHelper cdhRes;
        private DownloadHelper cdhPro;

        private string cstrUserNo;
        private bool cblDownInfoRes;
        private bool cblDownInfoPro;
        private bool cblTest;

        private string[] cstrInputs;
        private int iInputCur;
        private bool cblCancel;
        private bool cblDownStart;
        private string cstrGxMD5;
        private System.Threading.Thread ctUpdateGx = null;

        private string cstrNSName;
        private string cstrSessionID;

        private System.ComponentModel.IContainer components = null;
        private AxShockwaveFlashObjects.AxShockwaveFlash flashMain;

        public frmMain()
        {
            cstrSite = "http://portal.example/ITMM/";
            cdb = new SQLiteDBHelper(Application.StartupPath + @"\files\GXFS.db");
            cdhRes = null;
            cdhPro = null;

            cstrUserNo = "";
            cblDownInfoRes = false;
            cblDownInfoPro = false;
            cblTest = false;

            cstrInputs = new string[10];
            // -1 means no number entry is in progress; F1 sets it to 0.
            this.iInputCur = -1;
            this.cblCancel = false;
            this.cblDownStart = false;

            // The namespace name tags every log line sent to savelog.asp.
            this.cstrNSName = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Namespace;
            this.cstrSessionID = "";

            InitializeComponent();
        }

        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal by doubling each quote, so O'Neil
        /// becomes O''Neil. Null becomes an empty string instead of throwing.
        /// </summary>
        private static string SqlText(string strValue)
        {
            return strValue == null ? "" : strValue.Replace("'", "''");
        }

        /// <summary>
        /// Wraps a command-line path in double quotes. A value holding a double quote or an invalid
        /// path character is rejected rather than quoted, because it could end the quoted argument
        /// early. The ArgumentException reaches the catch in flashMain_FlashCall, which logs it.
        /// </summary>
        private static string QuoteArg(string strValue)
        {
            if (strValue == null || strValue.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || strValue.IndexOf('"') >= 0)
            {
                throw new ArgumentException("Invalid path argument.");
            }
            return "\"" + strValue + "\"";
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // If the site does not answer, ProEnd ends the process here, so the rest of Load never
            // runs.
            if (pubfunc.getWebStatusCode(cstrSite) == false)
            {
                MessageBox.Show("网络连接异常，请检查网络连接后重新启动客户端！", "提示信息", MessageBoxButtons.OK);
                ProEnd();
            }
            try
            {
                this.BackColor = Color.White;
                this.FormBorderStyle = FormBorderStyle.None;

                this.WindowState = FormWindowState.Maximized;
                this.flashMain.AllowFullScreen = "true";
                this.flashMain.CtlScale = "showAll";
                this.flashMain.Menu = false;
                this.flashMain.Movie = System.Windows.Forms.Application.StartupPath + @"\flash\KTVMain.swf";
                DBEdit();

                // The update check runs only outside test mode. It runs on a background thread, so
                // the form stays responsive and the thread does not keep the process alive.
                if (cblTest == false)
                {
                    ctUpdateGx = new Thread(new ThreadStart(UpdateGxThread));
                    ctUpdateGx.IsBackground = true;
                    ctUpdateGx.Start();                                       
                }
            }
            catch(Exception ex) 
            {
                // Load failures are logged. The user may then open the site, or gxStart.exe is
                // started instead, and either way the process ends.
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";" + ex.Message));
                if(MessageBox.Show("加载客户端主界面出现问题请尝试升级客户端或联系客服！\n 现在是否升级客户端？", "提示信息", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                {
                     System.Diagnostics.Process.Start(cstrSite);
                }
                else
                {
                    System.Diagnostics.Process p = new System.Diagnostics.Process();
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.FileName = System.Windows.Forms.Application.StartupPath + "\\gxStart.exe";
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.Verb = "Runas";
                    p.Start();
                }
                ProEnd();
            }
        }

        /// <summary>
        /// Keeps the movie covering the whole form at every size.
        /// </summary>
        private void frmMain_SizeChanged(object sender, EventArgs e)
        {
            this.flashMain.Left = 0;
            this.flashMain.Top = 0;
            this.flashMain.Width = this.Width;
            this.flashMain.Height = this.Height;
        }

        /// <summary>
        /// Dispatches calls from the movie, taking the method name and argument array from
        /// e.request. Any exception, including an index past the end of args, is logged with the
        /// raw request and shown as a generic message.
        /// </summary>
        private void flashMain_FlashCall(object sender, AxShockwaveFlashObjects._IShockwaveFlashEvents_FlashCallEvent e)
        {
            string strSQL = "";
            string strResult = "";
            string cJson = "";
            DataTable cdt = null;
            try
            {
                string methodName = pubfunc.getFuncName(e.request);
                string[] args = pubfunc.getArgArray(e.request);
                switch (methodName)
                {
                    case "WinMin":
                        this.WindowState = FormWindowState.Minimized;
                        break;
                    // Exit is refused while the update download runs. cblCancel is set before the
                    // downloads are cancelled, so late progress events stop calling into the
                    // movie.
                    case "Shut_down":
                        if (cblDownStart == false)
                        {
                            if (MessageBox.Show("确定退出本系统吗？", "提示信息", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                            {
                                if (cstrUserNo != "")
                                {
                                    pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("2;" + cstrUserNo + ";" + cstrSessionID));
                                }
                                cblCancel = true;
                                if (cdhPro != null)
                                {
                                    cdhPro.DownloadCancel();
                                    cdhPro = null;
                                }
                                if (cdhRes != null)
                                {
                                    cdhRes.DownloadCancel();
                                    cdhRes = null;
                                }
                                ProEnd();
                            }
                        }
                        else
                        {
                            MessageBox.Show("现在正在连线服务器升级，请稍后退出系统。", "提示信息", MessageBoxButtons.OK);
                        }
                        break;
                    // Stores the user and session, then tries to start both queues. Each start is
                    // skipped if that queue is already busy.
                    case "setProInfoDown":
                        cstrUserNo = args[0];
                        cstrSessionID = args[1];
                        cblDownInfoPro = true;
                        SelToDownloadPro();
                        this.SelToDownloadRes();
                        break;
                    case "delProInfoDown":
                        cstrUserNo = "";
                        cblDownInfoPro = false;
                        break;
                    case "setResInfoDown":
                        cblDownInfoRes = true;
                        break;
                    case "delResInfoDown":
                        cblDownInfoRes = false;
                        break;
                    case "addResource":
                        AddResource(args[0]);
                        break;
                    case "sendProBtnInfo":
                        // The fragment is wrapped in <xml> so it parses as one table. Each row's
                        // resState is replaced by the local value wherever tbResource has that
                        // resID.
                        DataTable cdtInfo = pubfunc.getDtFromXMLString("<xml>" + args[0] + "</xml>");
                        if(cdtInfo != null)
                        {
                            for (int i = 0; i < cdtInfo.Rows.Count; i++)
                            {
                                strSQL = "select resState from tbResource where resID = '" + SqlText(cdtInfo.Rows[i]["resID"].ToString()) + "'";
                                cdt = cdb.SelDt(strSQL);
                                if (cdt.Rows.Count > 0)
                                {
                                    cdtInfo.Rows[i]["resState"] = cdt.Rows[0]["resState"].ToString();
                                }
                            }
                            cdtInfo.TableName = "Table";
                            strResult = pubfunc.ConvertDataTableToXML(cdtInfo);
                        }
                        else
                        {
                            // An unparsable fragment still gets an empty data set, so the movie
                            // always receives a reply.
                            strResult = "<NewDataSet />";
                        }

                        cJson = "json('" + strResult + "')";

                        this.flashMain.CallFunction(cJson);
                        cdt = null;
                        break;
                    case "getValueSetName":
                        strSQL = "select proSetName,proDownMode from tbProSet order by proSetSort";
                        cdt = cdb.SelDt(strSQL);
                        foreach (DataRow dr in cdt.Rows)
                        {
                            // Names are stored encrypted and sent to the movie in plain text.
                            dr["proSetName"] = pubfunc.Decrypt(dr["proSetName"].ToString());                            
                        }

                        cdt.TableName = "Table"; 
                        strResult = pubfunc.ConvertDataTableToXML(cdt);
                        cJson = "json('" + strResult + "','" + cstrSite + "','" + Screen.PrimaryScreen.Bounds.Width + "','" + Screen.PrimaryScreen.Bounds.Height + "')";

                        this.flashMain.CallFunction(cJson);
                        cdt = null;
                        break;
                    case "showMsg":
                        MessageBox.Show(args[0], "提示信息", MessageBoxButtons.OK); 
                        break;
                    case "setValueSet":
                        // proSetName is stored encrypted, so the name is encrypted before
                        // matching. This only matches if Encrypt gives the same output for the
                        // same input.
                        strSQL = "update tbProSet set proSetSort = '" + SqlText(args[0]) + "' where proSetName = '" + SqlText(pubfunc.Encrypt(args[1])) + "'";
                        cdb.ExecuteNonQuery(strSQL);
                        // With args[3] "1", every row is cleared first, leaving proDownMode 1 on
                        // the one matching set only.
                        if (args[3] == "1")
                        {
                            strSQL = "update TbProSet set proDownMode = 0";
                            cdb.ExecuteNonQuery(strSQL);
                            strSQL = "update tbProSet set proDownMode = 1 where proSetSort = '" + SqlText(args[0]) + "' and proSetName = '" + SqlText(pubfunc.Encrypt(args[1])) + "'";
                            cdb.ExecuteNonQuery(strSQL);
                        }
                        else
                        {
                            // Otherwise proDownMode is cleared on the matching set when args[2] is
                            // "1", or on every set with that sort value.
                            if (args[2] == "1")
                            {
                                strSQL = "update tbProSet set proDownMode = 0 where proSetSort = '" + SqlText(args[0]) + "' and proSetName = '" + SqlText(pubfunc.Encrypt(args[1])) + "'";
                            }
                            else
                            {
                                strSQL = "update tbProSet set proDownMode = 0 where proSetSort = '" + SqlText(args[0]) + "'";
                            }
                            cdb.ExecuteNonQuery(strSQL);
                        }
                        break;
                    case "msgConfirm":
                        if( MessageBox.Show(args[0], "提示信息", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                        {
                            System.Diagnostics.Process.Start(cstrSite + "YWPT/net_connect.asp?uid=" + args[1]);
                        }
                        break;
                    case "ProCloseConfirm":
                        if (MessageBox.Show(args[1], "提示信息", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                        {
                            string strCmd = "tipsBetaWindow('" + args[0] + "')";
                            this.flashMain.CallFunction(strCmd);
                        }
                        break;
                    case "ProOpen":
                        GetProOpenState(args[0], args[1], args[2]);
                        break;
                    case "proOpenPlus":
                        strSQL = "select proFolder,proFile from TbProduct where proID = '" + SqlText(args[0]) + "'";
                        cdt = cdb.SelDt(strSQL);
                        // An order row is added only for products not yet in TbProduct.
                        if(cdt == null || cdt.Rows.Count == 0)
                        {
                            // The next order number is the current maximum plus one: a maximum of
                            // 7 gives 8. It is 1 when the table is empty and max returns null.
                            strSQL = "select proOrderNo from tbOrder where proOrderNo in ( select max(proOrderNo) from tbOrder)";
                            cdt = cdb.SelDt(strSQL);
                            if(cdt == null || cdt.Rows.Count == 0 || cdt.Rows[0][0] is DBNull)
                            {
                                strSQL = "insert into tbOrder(proOrderNo,proIDNo,proName,proLastOpenDate,proLastOpenTime) values(1,'" + SqlText(args[0]) + "','" + SqlText(args[1]) + "','" + SqlText(args[2]) + "','" + SqlText(args[3]) + "')";
                                cdb.ExecuteNonQuery(strSQL);
                            }
                            else
                            {
                                int iOrder = Convert.ToInt32(cdt.Rows[0][0]) + 1;
                                strSQL = "insert into tbOrder(proOrderNo,proIDNo,proName,proLastOpenDate,proLastOpenTime) values(" + iOrder.ToString() +  ",'" + SqlText(args[0]) + "','" + SqlText(args[1]) + "','" + SqlText(args[2]) + "','" + SqlText(args[3]) + "')";
                                cdb.ExecuteNonQuery(strSQL);
                            }
                        }
                        cdt = null;
                        SelToDownloadPro();
                        break;
                    case "setNetMessage":
                        pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + args[0]));
                        break;
                    case "ProRemove":                       
                    case "ProDelFile":
                        // QuoteArg throws on quotes or invalid path characters, and the catch
                        // below logs that.
                        System.Diagnostics.Process.Start(Application.StartupPath + "\\deleteOne.bat", QuoteArg(args[0]));
                        break;
                    case "ProDelPath":                        
                        string strPath = Application.StartupPath + "\\deleteOne.bat " + QuoteArg(args[0] + "/file.zip");
                        // Backslashes become forward slashes, then the text is URI-escaped, so a
                        // space becomes %20 and the quotes from QuoteArg become %22. The whole
                        // string is then wrapped in one pair of quotes for handleFile.exe.
                        strPath = "start /b " + strPath.Replace("\\", "/");
                        strPath = Uri.EscapeUriString(strPath);                        
                        string strFileName = Application.StartupPath + @"\handleFile.exe";

                        System.Diagnostics.Process p = new System.Diagnostics.Process();
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.FileName = strFileName;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.Arguments = "\"" + strPath + "\"";                        
                        p.Start();
                        break;
                    case "setproBtnExist":
                        // With args[0] "1", the folder holding the package is checked, otherwise
                        // the file itself. When it is missing, args[2] is queued as a resource.
                        string strProPath = Application.StartupPath + "\\files\\" + args[1];
                        if (args[0] == "1")
                        {
                            strProPath = strProPath.Replace(@"\file.zip", "");
                            if (Directory.Exists(strProPath))
                            {
                                cJson = "setBtnState('exist')";
                                this.flashMain.CallFunction(cJson);
                            }
                            else
                            {
                                AddResource(args[2]);
                            }
                        }
                        else
                        {
                            if (File.Exists(strProPath))
                            {
                                cJson = "setBtnState('exist')";
                                this.flashMain.CallFunction(cJson);
                            }
                            else
                            {
                                AddResource(args[2]);
                            }
                        }                        
                        break;
                }
            }
            catch (Exception ex)
            {
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";flash_CMD:"+ e.request +";" + ex.Message));
                MessageBox.Show("产生异常，请查阅错误日志！", "提示信息", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// strFileName is relative to the files folder. Its folder is created first, so
        /// files\42\file.zip needs files\42. A failure to start is logged.
        /// </summary>
        private void DownloadPro(string strID, string strURL, string strFileName)
        {
            try
            {
                this.cdhPro = new DownloadHelper();
                cdhPro.DownloadProgressChanged += new DownloadProgressChangedEventHandler(cdhPro_DownloadProgressChanged);
                cdhPro.DownloadFileCompleted += new AsyncCompletedEventHandler(cdhPro_DownloadFileCompleted);
                
                strFileName = Application.StartupPath + "\\files\\" + strFileName;
                string strPath = strFileName.Substring(0, strFileName.LastIndexOf(@"\"));
                if (Directory.Exists(strPath) == false)
                {
                    Directory.CreateDirectory(strPath);
                }
                cdhPro.DownloadFile(strURL, strFileName, strID);
            }
            catch(Exception ex)
            {
                string strErr = strID + "," + strURL + "," + strFileName;
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";ERR:" + strErr + ";" + ex.Message));
            }
        }

        /// <summary>
        /// Runs when a product package finishes. On success the product is marked 'exist', older
        /// unpacked files are removed and the new file.zip is unpacked into the same folder.
        /// proIsDown is set on success and on error alike, so SelToDownloadPro never picks this
        /// product again. Clearing cdhPro before calling it lets the next queued product start.
        /// </summary>
        private void cdhPro_DownloadFileCompleted(object sender, DownloadCompletedEventArgs e)
        {
            string strSQL = "";
            string strRes = "";
            string strPath = "";
            DataTable cdt = null;
            try
            {
                string strID = e.strID;
                strSQL = "select proFolder,proFile from TbProduct where proID = '" + SqlText(strID) + "'";
                cdt = cdb.SelDt(strSQL);
                if (cdt != null && cdt.Rows.Count > 0)
                {
                    strRes = cdt.Rows[0]["proFile"].ToString();
                    strPath = cdt.Rows[0]["proFolder"].ToString();
                }

                if (e.strErr != null)
                {
                    if (strRes != "")
                    {
                        pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";EditDBError:" + strID + ";" + e.strErr));
                        MessageBox.Show("    您需要的产品：" + strRes + "。顺利导入过程发生错误，请稍后再试！\n 错误代码：" + e.strErr, "提示信息", MessageBoxButtons.OK);
                    }
                }
                else
                {
                    if (cdt != null && cdt.Rows.Count > 0)
                    {
                        strSQL = "update TbProduct set resState = 'exist' where proID = '" + SqlText(strID) + "'";
                        cdb.ExecuteNonQuery(strSQL);
                    }
                    else
                    {
                        strSQL = "insert into TbProduct(proID,resState) values('" + SqlText(strID) + "','exist')";
                        cdb.ExecuteNonQuery(strSQL);
                    }

                    // Removes what an earlier package unpacked, so files left out of the new
                    // package do not linger.
                    this.DelProOldFiles(Application.StartupPath + @"\files\" + strID);

                    pubfunc.getFileUnzip(Application.StartupPath + @"\files\" + strID + @"\file.zip", Application.StartupPath + @"\files\" + strID);
                }
                strSQL = "update TbProduct set proIsDown = true where proID = '" + SqlText(strID) + "'";
                cdb.ExecuteNonQuery(strSQL);
                this.cdhPro = null;
                if (strRes != "" && strPath != "")
                {
                    this.GetProOpenState("resource://" + strID, strID, strPath);
                }
                this.SelToDownloadPro();
            }
            catch(Exception ex)
            {
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";DownloadDBError:" + e.strID + ";" + ex.Message));
            }
        }

        /// <summary>
        /// Progress is forwarded only while product info is wanted and no shutdown is under way.
        /// Errors are dropped, so progress events never reach the user.
        /// </summary>
        private void cdhPro_DownloadProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            try
            {
                if (cblDownInfoPro == true && cblCancel == false)
                {
                    string strCmd = "CnsleBtnDownLoadingHandler('" + e.strID + "','" + e.strPercent + "')";
                    this.flashMain.CallFunction(strCmd);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same rule as product progress, gated on resource info instead.
        /// </summary>
        private void cdhRes_DownloadProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            try
            {
                if (cblDownInfoRes == true && cblCancel == false)
                {
                    string strCmd = "Res_BtnDownLoadingHandler('" + e.strID + "','" + e.strPercent + "')";
                    this.flashMain.CallFunction(strCmd);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records a resource download's outcome: 'background' on error, '1' on success, and tells
        /// the movie when it is listening. Resources of type "1" are unpacked into a folder named
        /// after the package path without \file.zip. For resPath p and resPackage a\file.zip,
        /// files\p\a\file.zip unpacks into files\p\a.
        /// </summary>
        private void cdhRes_DownloadFileCompleted(object sender, DownloadCompletedEventArgs e)
        {
            string strSQL = "";
            DataTable cdt = null;
            string strResult = "";
            string strPath = "";
            string strPathZip = "";
            string strReplace = "";
            try
            {  
                string strID = e.strID;
                if (e.strErr != null)
                {
                    strResult = "background";
                    pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";GetResourceError:" + strID + ";" + e.strErr));
                }
                else
                {
                    strResult = "1";
                    cdt = getResourceInfo(strID);
                    if (cdt != null && cdt.Rows.Count > 0)
                    {
                        if(cdt.Rows[0]["resType"].ToString() == "1")
                        {
                            strPath = cdt.Rows[0]["resPath"].ToString();
                            strPathZip = cdt.Rows[0]["resPackage"].ToString();
                            strReplace = strPathZip.Replace(@"\file.zip", "");
                            pubfunc.getFileUnzip(Application.StartupPath + @"\files\" + strPath + @"\" + strPathZip, Application.StartupPath + @"\files\" + strPath + @"\" + strReplace);
                        }
                    }
                }
                strSQL = "update tbResource set resState = '" + SqlText(strResult) + "' where resID = '" + SqlText(strID) + "'";
                cdb.ExecuteNonQuery(strSQL);
                if (cblDownInfoRes == true)
                {
                    string strCmd = "Res_BtnDownLoadedHandler('" + strID + "','" + strResult + "')";
                    flashMain.CallFunction(strCmd);
                }
                // Clearing cdhRes before SelToDownloadRes is what lets the next waiting resource
                // start. The queue runs one download at a time.
                this.cdhRes = null;
                SelToDownloadRes();
            }
            catch(Exception ex)
            {
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";DownloadResourceError:" + e.strID + ";" + ex.Message));
            }
        }
        /// <summary>
        /// Starts the next resource in state 'waiting', and does nothing while cdhRes is set. The
        /// download target is files\&lt;resPath&gt;\&lt;resPackage&gt;, and its folder is created
        /// first.
        /// </summary>
        private void SelToDownloadRes()
        {
            string strSQL = "";
            DataTable cdt = null;
            string strResID = "";
            string strPath = "";
            string strPathZip = "";
            string strURL = "";
            try
            {
                if (cdhRes == null)
                {
                    strSQL = "select resID from tbResource where resState = 'waiting' limit 1";
                    cdt = cdb.SelDt(strSQL);
                    if (cdt != null && cdt.Rows.Count > 0)
                    {
                        strResID = cdt.Rows[0]["resID"].ToString();
                        cdt = getResourceInfo(strResID);
                        if (cdt != null && cdt.Rows.Count > 0)
                        {
                            strPath = cdt.Rows[0]["resPath"].ToString();
                            strPathZip = cdt.Rows[0]["resPackage"].ToString();
                            strURL = cdt.Rows[0]["proURL"].ToString();
                            cdhRes = new DownloadHelper();
                            cdhRes.DownloadFileCompleted += new AsyncCompletedEventHandler(cdhRes_DownloadFileCompleted);
                            cdhRes.DownloadProgressChanged += new DownloadProgressChangedEventHandler(cdhRes_DownloadProgressChanged);
                            
                            strPathZip = Application.StartupPath + "\\files\\" + strPath + "\\" + strPathZip;
                            string strFilePath = strPathZip.Substring(0, strPathZip.LastIndexOf(@"\"));
                            if (Directory.Exists(strFilePath) == false)
                            {
                                Directory.CreateDirectory(strFilePath);
                            }
                            cdhRes.DownloadFile(strURL, strPathZip, strResID);
                        }
                        // The row leaves 'waiting' here even when no resource info came back and
                        // no download started, so the same row is not picked again.
                        strSQL = "update tbResource set resState = 'loading' where resID = '" + SqlText(strResID) + "'";
                        cdb.ExecuteNonQuery(strSQL);
                        if (cblDownInfoRes == true)
                        {
                            string strCmd = "Res_BtnDownLoadedHandler('" + strResID + "','usible')";
                            flashMain.CallFunction(strCmd);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";SelResourceLinkError:;" + ex.Message));
            }
        }

        /// <summary>
        /// Starts the first product with proIsDown false, but only when no product download is
        /// running. resPath serves as both the id and the folder name, giving
        /// files\&lt;resPath&gt;\file.zip, the path the completion handler unpacks.
        /// </summary>
        private void SelToDownloadPro()
        {
            try
            {
                if (cdhPro == null)
                {
                    string strSQL = "select resPath,proURL from tbProduct where proIsDown = false;";
                    DataTable cdt = cdb.SelDt(strSQL);
                    if (cdt != null && cdt.Rows.Count > 0)
                    {
                        string strID = cdt.Rows[0]["resPath"].ToString();
                        string strURL = cdt.Rows[0]["proURL"].ToString();
                        DownloadPro(strID, strURL, strID + @"\file.zip");
                    }
                }
            }
            catch(Exception ex)
            {
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";SelProLinkError:;" + ex.Message));
            }
        }

        /// <summary>
        /// Tells the movie the state of one product button, only while product info is on. A
        /// product found by the first query gets 'loading' if it is the current download, otherwise
        /// 'usible'. Otherwise, when note.txt exists and an 'exist' row is found, the result is
        /// 'loaded' if proSetName differs from strDate and 'notloaded' if it matches. Every other
        /// case gives '1'.
        /// </summary>
        private void GetProOpenState(string strName,string strProNo,string strDate)
        {
            DataTable cdt = null;
            string strSQL = "";
            string strCmd = "";
            string strResult = "";
            try
            {
                if (cblDownInfoPro == true)
                {
                    strSQL = "select proFolder,proFile from TbProduct where proID = '" + SqlText(strProNo) + "'";
                    cdt = cdb.SelDt(strSQL);
                    if (cdt != null && cdt.Rows.Count > 0)
                    {
                        if(cdhPro != null && cdhPro.cstrID == strProNo)
                        {
                            strResult = "loading";
                        }
                        else    
                        {
                            strResult = "usible";
                        }
                    }
                    else
                    {
                        if (File.Exists(Application.StartupPath + @"\files\" + strProNo + @"\note.txt"))
                        {
                            strSQL = "select * from TbProduct where resState = 'exist' and proID = '" + SqlText(strProNo) + "'";
                            cdt = cdb.SelDt(strSQL);
                            if (cdt != null && cdt.Rows.Count > 0)
                            {
                                if (cdt.Rows[0]["proSetName"].ToString() != strDate)
                                {
                                    strResult = "loaded";
                                }
                                else
                                {
                                    strResult = "notloaded";
                                }
                            }
                            else
                            {
                                strResult = "1";
                            }
                            cdt = null;
                        }
                        else
                        {
                            strResult = "1";
                        }
                    }
                    strCmd = "ProBtnChangeHandler('" + strName + "','" + strResult + "')";
                    this.flashMain.CallFunction(strCmd);
                }
            }
            catch(Exception ex)
            {
                string strErr = strName + "," + strProNo + "," + strDate;
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";GetProOpenStateError:" + strErr + ";" + ex.Message));
            }
        }

        /// <summary>
        /// Only these four entries are removed; file.zip and anything else in the folder stay.
        /// </summary>
        private void DelProOldFiles(string strPath)
        {
            if (Directory.Exists(strPath + @"\res"))
            {
                Directory.Delete(strPath + @"\res", true);
            }
            if (Directory.Exists(strPath + @"\file"))
            {
                Directory.Delete(strPath + @"\file", true);
            }
            if (File.Exists(strPath + @"\note.txt"))
            {
                File.Delete(strPath + @"\note.txt");
            }
            if (File.Exists(strPath + @"\unClickNote.txt"))
            {
                File.Delete(strPath + @"\unClickNote.txt");
            }
        }

        /// <summary>
        /// Polls every 100 ms until no process named gxStart remains, then runs the update check.
        /// It keeps waiting for as long as one is running.
        /// </summary>
        private void UpdateGxThread()
        {
            while (System.Diagnostics.Process.GetProcessesByName("gxStart").Length > 0)
            {
                System.Threading.Thread.Sleep(100);
            }
            UpdateGxStart();
        }

        /// <summary>
        /// Asks the site for the update record. It fetches the named file when the local copy is
        /// missing or differs in MD5 or byte size. The reply must yield exactly one row, and
        /// anything else is logged. Runs on the background thread.
        /// </summary>
        private void UpdateGxStart()
        {
            DataTable cdt = null;
            string strGxStr = pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("7"));
            string strFilePath;
            FileInfo fi;
            string strMD5;
            string strSize;

            if (strGxStr != "")
            {
                // Keeps only the span from <xml> through </xml>; the +6 is the length of "</xml>".
                // For "ab<xml>x</xml>" the start is 2 and the end tag is at 8, so 12 characters
                // are taken. If either tag is absent, IndexOf returns -1 and Substring throws.
                strGxStr = strGxStr.Substring(strGxStr.IndexOf(@"<xml>"), strGxStr.IndexOf(@"</xml>") - strGxStr.IndexOf(@"<xml>") + 6);
                cdt = pubfunc.getDtFromXMLString(strGxStr);
                if (cdt != null && cdt.Rows.Count== 1)
                {
                    strFilePath = Application.StartupPath + cdt.Rows[0]["upPath"].ToString() + @"\" + cdt.Rows[0]["proFile"].ToString();
                    // Kept for dh_DownloadFileCompleted, which checks the finished file against
                    // this hash.
                    cstrGxMD5 = cdt.Rows[0]["upMD5"].ToString();
                    if (File.Exists(strFilePath))
                    {
                        fi = new FileInfo(strFilePath);
                        strMD5 = pubfunc.getMD5HashFromFile(strFilePath);
                        strSize = fi.Length.ToString();
                        if (strMD5 != cdt.Rows[0]["upMD5"].ToString() || strSize != cdt.Rows[0]["upFileSize"].ToString())
                        {
                            // Set before the download starts so Shut_down refuses to exit while
                            // the file is replaced. dh_DownloadFileCompleted clears it.
                            cblDownStart = true;
                            File.Delete(strFilePath);
                            downloadFile(cdt.Rows[0]["proURL"].ToString(), strFilePath);
                        }
                    }
                    else
                    {
                        cblDownStart = true;
                        downloadFile(cdt.Rows[0]["proURL"].ToString(), strFilePath);
                    }
                }
                else
                {
                    pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";UpdateSysError:;"));
                }
            }
            else
            {
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";UpdateSysError:;"));
            }
        }

        /// <summary>
        /// Creates the target folder before downloading, and logs any failure to start.
        /// </summary>
        private void downloadFile(string strURL, string strFileName)
        {
            DownloadHelper dh = new DownloadHelper();
            try
            {
                dh.DownloadFileCompleted += new AsyncCompletedEventHandler(dh_DownloadFileCompleted);
                string strPath = strFileName.Substring(0, strFileName.LastIndexOf(@"\"));
                if (Directory.Exists(strPath) == false)
                {
                    Directory.CreateDirectory(strPath);
                }
                // The file path doubles as the download id so the completion handler can find the
                // file.
                dh.DownloadFile(strURL, strFileName, strFileName);
            }
            catch (Exception ex)
            {
                string strErr = strURL + "," + strFileName;
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";DownloadError:" + strErr + ";" + ex.Message));
            }
        }

        /// <summary>
        /// downloadFile passes the target path as the id, so e.strID is the file path. A finished
        /// file whose MD5 differs from cstrGxMD5 is deleted and logged; its size is not checked
        /// here.
        /// </summary>
        private void dh_DownloadFileCompleted(object sender, DownloadCompletedEventArgs e)
        {
            if (File.Exists(e.strID) && pubfunc.getMD5HashFromFile(e.strID) != cstrGxMD5)
            {
                File.Delete(e.strID);
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";UpdateSysError:" + e.strID + ";"));
            }
            cblDownStart = false;
        }

        /// <summary>
        /// Collects a number typed after F1, up to 10 digits, and hands it to the movie on Return.
        /// The other two key handlers repeat this logic on the same cursor and slots, so the three
        /// must stay in step.
        /// </summary>
        private void frmMain_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            string cJson;
            switch (e.KeyCode)
            {
                case Keys.F1:
                    iInputCur = 0;
                    break;
                case Keys.D0:
                case Keys.D1:
                case Keys.D2:
                case Keys.D3:
                case Keys.D4:
                case Keys.D5:
                case Keys.D6:
                case Keys.D7:
                case Keys.D8:
                case Keys.D9:
                    if (iInputCur >= 0)
                    {
                        if (iInputCur < cstrInputs.Length)
                        {
                            // Keys.D0 to Keys.D9 are consecutive key codes, so subtracting D0
                            // gives the digit: D7 minus D0 is 7. Only the top-row digit keys reach
                            // this case.
                            cstrInputs[iInputCur] = (e.KeyValue - (int)Keys.D0).ToString();
                        }
                        else
                        {
                            // When all 10 slots are full, the cursor steps back here and forward
                            // again below. It stays at 10, so further digits are dropped.
                            iInputCur -= 1;
                        }
                        iInputCur += 1;
                    }
                    break;
                case Keys.Escape:
                    cJson = "CancelInput()";
                    flashMain.CallFunction(cJson);
                    break;
                case Keys.Return:
                    if (iInputCur >= 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        // Only the first iInputCur slots belong to this entry. Later slots may
                        // still hold digits from an earlier, longer entry.
                        for (int i = 0; i < iInputCur; i += 1)
                        {
                            sb.Append(cstrInputs[i]);
                        }
                        cJson = "setPOPInputNo('" + sb.ToString() + "')";
                        flashMain.CallFunction(cJson);
                        iInputCur = -1;
                    }
                    break;
            }
        }

        /// <summary>
        /// Same rules as frmMain_PreviewKeyDown, for keys pressed while the movie has focus.
        /// </summary>
        private void flashMain_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            string cJson;
            switch (e.KeyCode)
            {
                case Keys.F1:
                    iInputCur = 0;
                    break;
                case Keys.D0:
                case Keys.D1:
                case Keys.D2:
                case Keys.D3:
                case Keys.D4:
                case Keys.D5:
                case Keys.D6:
                case Keys.D7:
                case Keys.D8:
                case Keys.D9:
                    if (iInputCur >= 0)
                    {
                        if (iInputCur < cstrInputs.Length)
                        {
                            cstrInputs[iInputCur] = (e.KeyValue - (int)Keys.D0).ToString();
                        }
                        else
                        {
                            iInputCur -= 1;
                        }
                        iInputCur += 1;
                    }
                    break;
                case Keys.Escape:
                    cJson = "CancelInput()";
                    flashMain.CallFunction(cJson);
                    break;
                case Keys.Return:
                    if (iInputCur >= 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < iInputCur; i += 1)
                        {
                            sb.Append(cstrInputs[i]);
                        }
                        cJson = "setPOPInputNo('" + sb.ToString() + "')";
                        flashMain.CallFunction(cJson);
                        iInputCur = -1;
                    }
                    break;
            }
        }

        /// <summary>
        /// Same digit and Return rules as frmMain_PreviewKeyDown, without the Escape case.
        /// </summary>
        private void wbMain_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            string cJson;
            switch (e.KeyCode)
            {
                case Keys.F1:
                    iInputCur = 0;
                    break;
                case Keys.D0:
                case Keys.D1:
                case Keys.D2:
                case Keys.D3:
                case Keys.D4:
                case Keys.D5:
                case Keys.D6:
                case Keys.D7:
                case Keys.D8:
                case Keys.D9:
                    if (iInputCur >= 0)
                    {
                        if (iInputCur < cstrInputs.Length)
                        {
                            cstrInputs[iInputCur] = (e.KeyValue - (int)Keys.D0).ToString();
                        }
                        else
                        {
                            iInputCur -= 1;
                        }
                        iInputCur += 1;
                    }
                    break;
                case Keys.Return:
                    if (iInputCur >= 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < iInputCur; i += 1)
                        {
                            sb.Append(cstrInputs[i]);
                        }
                        cJson = "setPOPInputNo('" + sb.ToString() + "')";
                        flashMain.CallFunction(cJson);
                        iInputCur = -1;
                    }
                    break;
            }
        }

        /// <summary>
        /// Exit asks the message loops to close, and Kill then ends the process at once, including
        /// the background update thread and any running downloads. Code after a call to ProEnd does
        /// not run.
        /// </summary>
        private void ProEnd()
        {
            Application.Exit();
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Runs at start-up. Products whose proIsDown holds '-1' are set back to 0, which returns
        /// them to the queue read by SelToDownloadPro.
        /// </summary>
        private void DBEdit()
        {
            try
            {
                string strSQL = "UPDATE TbProduct SET proIsDown = 0 WHERE proIsDown = '-1';";
                cdb.ExecuteNonQuery(strSQL);
            }
            catch(Exception ex)
            {
                pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("NSName:" + cstrNSName + ";DBEditError:;" + ex.Message));
            }
        }

        /// <summary>
        /// Fetches a resource's details from the site and returns null on an empty reply.
        /// </summary>
        private DataTable getResourceInfo(string strID)
        {
            DataTable cdt = null;
            string strResult = pubfunc.getWebHtml(cstrSite + "YWPT/savelog.asp?logData=" + pubfunc.stringEncrypt("6;" + strID));
            if (strResult != "")
            {
                // Same cut as in UpdateGxStart, from <xml> through the 6 characters of </xml>. A
                // reply without both tags makes Substring throw, and the callers' catch blocks log
                // it.
                strResult = strResult.Substring(strResult.IndexOf(@"<xml>"), strResult.IndexOf(@"</xml>") - strResult.IndexOf(@"<xml>") + 6);
                cdt = pubfunc.getDtFromXMLString(strResult);
            }
            return cdt;
        }

        /// <summary>
        /// Adds the resource as 'waiting', or sets an existing one back to 'waiting', tells the
        /// movie, and starts the queue if it is idle.
        /// </summary>
        private void AddResource(string strID)
        {
            string strSQL = "";
            string cJson = "";
            DataTable cdt = null;
            strSQL = "select resID from tbResource where resID = '" + SqlText(strID) + "'";
            cdt = cdb.SelDt(strSQL);
            if ( cdt == null || cdt.Rows.Count == 0)
            {
                strSQL = "insert into tbResource(resID,resState) values('" + SqlText(strID) + "','waiting')";
                cdb.ExecuteNonQuery(strSQL);
            }
            else
            {
                strSQL = "update tbResource set resState = 'waiting' where resID = '" + SqlText(strID) + "'";
                cdb.ExecuteNonQuery(strSQL);
            }
            cdt = null;
            cJson = "Res_BtnDownLoadedHandler('" + strID + "','waiting')";
            flashMain.CallFunction(cJson);
            SelToDownloadRes();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.flashMain = new AxShockwaveFlashObjects.AxShockwaveFlash();
            ((System.ComponentModel.ISupportInitialize)(this.flashMain)).BeginInit();
            this.SuspendLayout();
            // 
            // flashMain
            // 
            this.flashMain.Enabled = true;
            this.flashMain.Location = new System.Drawing.Point(0, 0);
            this.flashMain.Name = "flashMain";
            this.flashMain.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("flashMain.OcxState")));
            this.flashMain.Size = new System.Drawing.Size(50, 50);
            this.flashMain.TabIndex = 0;
            this.flashMain.FlashCall += new AxShockwaveFlashObjects._IShockwaveFlashEvents_FlashCallEventHandler(this.flashMain_FlashCall);
            this.flashMain.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.flashMain_PreviewKeyDown);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(116, 0);
            this.Controls.Add(this.flashMain);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmMain";
            this.Text = "经信营销-指挥中心V1";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.SizeChanged += new System.EventHandler(this.frmMain_SizeChanged);
            this.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.frmMain_PreviewKeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.flashMain)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
