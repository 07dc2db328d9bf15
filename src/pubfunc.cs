using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace prireLio
{
    public static class pubfunc
    {
        /// <summary>
        /// Only status 200 gives true. GetResponse throws on 4xx and 5xx, and any failure gives
        /// false.
        /// </summary>
        public static bool getWebStatusCode(string strURL)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(strURL);
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    return res.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any failure gives "", so callers cannot tell an empty page from an error.
        /// </summary>
        public static string getWebHtml(string strURL)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    return wc.DownloadString(strURL);
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The result is Base64 of the UTF-8 bytes, and Decrypt reverses it with no key. For
        /// example, "A" gives "QQ==".
        /// </summary>
        public static string Encrypt(string strValue)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(strValue));
        }

        /// <summary>
        /// This throws FormatException on text that is not Base64.
        /// </summary>
        public static string Decrypt(string strValue)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(strValue));
        }

        public static string stringEncrypt(string strValue)
        {
            // Base64 may hold '+', '/' and '=', so the result is escaped for use in a URL query.
            return Uri.EscapeDataString(Encrypt(strValue));
        }

        public static string getFuncName(string strRequest)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strRequest);
            return doc.DocumentElement.GetAttribute("name");
        }

        /// <summary>
        /// Every child of arguments counts, whatever its tag, in document order. InnerText
        /// unescapes entities, so escaped XML arrives as markup.
        /// </summary>
        public static string[] getArgArray(string strRequest)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strRequest);
            XmlNodeList nodes = doc.DocumentElement.SelectNodes("arguments/*");
            string[] args = new string[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                args[i] = nodes[i].InnerText;
            }
            return args;
        }

        /// <summary>
        /// Only the first table is returned. A root with no rows, or text that is not XML, gives
        /// null.
        /// </summary>
        public static DataTable getDtFromXMLString(string strXML)
        {
            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(new StringReader(strXML));
                return ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This works on a copy because a DataTable can belong to only one DataSet. The output has
        /// no declaration, and its root is the default DataSet name, NewDataSet.
        /// </summary>
        public static string ConvertDataTableToXML(DataTable dt)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(dt.Copy());
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter xw = XmlWriter.Create(sb, settings))
            {
                ds.WriteXml(xw);
            }
            return sb.ToString();
        }

        public static string getMD5HashFromFile(string strPath)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = File.OpenRead(strPath))
            {
                // The hash is 32 lower-case hex characters with no dashes.
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Folder entries, whose Name is empty, only create directories. Files already there are
        /// overwritten.
        /// </summary>
        public static void getFileUnzip(string strZipPath, string strFolder)
        {
            Directory.CreateDirectory(strFolder);
            using (ZipArchive za = ZipFile.OpenRead(strZipPath))
            {
                foreach (ZipArchiveEntry entry in za.Entries)
                {
                    string strTarget = Path.Combine(strFolder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(strTarget));
                    if (entry.Name != "")
                    {
                        entry.ExtractToFile(strTarget, true);
                    }
                }
            }
        }
    }
}
