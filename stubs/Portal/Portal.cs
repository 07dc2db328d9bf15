// Stand-in for the client's web portal (cstrSite), a small working replacement: an HTTP server on 127.0.0.1
// that the client reaches through http_proxy. Usage: Portal.exe <port> <folder>. Every answer comes from the folder:
// the site itself answers 200; YWPT/savelog.asp?logData= is decoded: "7" gives the launcher update (the one file
// in update/, its size and MD5 published when the portal starts), "6;<id>" the resource package
// res/<id>/<name>/file.zip, anything else is a log line printed here; any other path under the site serves that
// file of the folder, 404 when absent.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

static class Portal
{
    static string cstrFolder;
    static string cstrUpdateName;
    static string cstrUpdateRecord;

    static void Main(string[] args)
    {
        cstrFolder = Path.GetFullPath(args[1]);
        string strUpdate = Path.Combine(cstrFolder, "update");
        string[] files = Directory.Exists(strUpdate) ? Directory.GetFiles(strUpdate) : new string[0];
        if (files.Length > 0)
        {
            cstrUpdateName = Path.GetFileName(files[0]);
            cstrUpdateRecord = "<upPath></upPath><proFile>" + cstrUpdateName + "</proFile><upFileSize>" + new FileInfo(files[0]).Length
                + "</upFileSize><upMD5>" + MD5Hex(files[0]) + "</upMD5>";
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("listening");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(delegate () { Serve(client); }).Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream ns = client.GetStream())
        {
            StreamReader reader = new StreamReader(ns, Encoding.ASCII);
            string[] requestLine = reader.ReadLine().Split(' ');
            while (reader.ReadLine() != "")
            {
            }
            Uri url = new Uri(new Uri("http://127.0.0.1/"), requestLine[1]);
            int iSite = url.AbsolutePath.IndexOf('/', 1) + 1;
            string strSite = url.GetLeftPart(UriPartial.Authority) + url.AbsolutePath.Substring(0, iSite);
            string strPath = Uri.UnescapeDataString(url.AbsolutePath.Substring(iSite));
            string strFile = Path.Combine(cstrFolder, strPath);
            byte[] body;
            string strStatus = "200 OK";
            if (strPath == "")
            {
                body = new byte[0];
            }
            else if (strPath == "YWPT/savelog.asp")
            {
                body = Encoding.UTF8.GetBytes(SaveLog(strSite, url.Query));
            }
            else if (File.Exists(strFile))
            {
                body = File.ReadAllBytes(strFile);
            }
            else
            {
                strStatus = "404 Not Found";
                body = new byte[0];
            }
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + strStatus + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            ns.Write(head, 0, head.Length);
            if (requestLine[0] != "HEAD")
            {
                ns.Write(body, 0, body.Length);
            }
        }
    }

    static string SaveLog(string strSite, string strQuery)
    {
        string strLog = Uri.UnescapeDataString(strQuery.Substring(strQuery.IndexOf("logData=") + "logData=".Length));
        strLog = Encoding.UTF8.GetString(Convert.FromBase64String(strLog));
        if (strLog == "7")
        {
            if (cstrUpdateRecord == null)
            {
                return "";
            }
            return "<xml><Table>" + cstrUpdateRecord + "<proURL>" + strSite + "update/" + Uri.EscapeDataString(cstrUpdateName) + "</proURL></Table></xml>";
        }
        if (strLog.StartsWith("6;"))
        {
            string strID = strLog.Substring(2);
            string strRes = Path.Combine(Path.Combine(cstrFolder, "res"), strID);
            string[] zips = Directory.Exists(strRes) ? Directory.GetFiles(strRes, "file.zip", SearchOption.AllDirectories) : new string[0];
            if (zips.Length == 0)
            {
                return "<xml></xml>";
            }
            string strName = Path.GetFileName(Path.GetDirectoryName(zips[0]));
            return "<xml><Table><resType>1</resType><resPath>" + strID + "</resPath><resPackage>" + strName + "\\file.zip</resPackage><proURL>"
                + strSite + "res/" + Uri.EscapeDataString(strID) + "/" + Uri.EscapeDataString(strName) + "/file.zip</proURL></Table></xml>";
        }
        Console.WriteLine(strLog);
        return "";
    }

    static string MD5Hex(string strPath)
    {
        using (MD5 md5 = MD5.Create())
        {
            return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(strPath))).Replace("-", "").ToLower();
        }
    }
}
