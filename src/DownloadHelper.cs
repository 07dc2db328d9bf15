using System;
using System.Net;

namespace prireLio
{
    public delegate void DownloadProgressChangedEventHandler(object sender, DownloadProgressEventArgs e);

    public delegate void AsyncCompletedEventHandler(object sender, DownloadCompletedEventArgs e);

    public class DownloadProgressEventArgs : EventArgs
    {
        public string strID;
        public string strPercent;
    }

    public class DownloadCompletedEventArgs : EventArgs
    {
        public string strID;
        public string strErr;
    }

    public class DownloadHelper
    {
        public string cstrID;
        private WebClient cwc;

        public event DownloadProgressChangedEventHandler DownloadProgressChanged;
        public event AsyncCompletedEventHandler DownloadFileCompleted;

        /// <summary>
        /// strID is null on this overload, so both events then carry a null ID.
        /// </summary>
        public void DownloadFile(string strURL, string strFileName)
        {
            DownloadFile(strURL, strFileName, null);
        }

        public void DownloadFile(string strURL, string strFileName, string strID)
        {
            // One download per instance at a time: the handlers read cstrID and cwc when they
            // fire, so a second call before completion would relabel the first download's events.
            cstrID = strID;
            cwc = new WebClient();
            cwc.DownloadProgressChanged += delegate (object sender, System.Net.DownloadProgressChangedEventArgs e)
            {
                if (DownloadProgressChanged != null)
                {
                    DownloadProgressChanged(this, new DownloadProgressEventArgs { strID = cstrID, strPercent = e.ProgressPercentage.ToString() });
                }
            };
            cwc.DownloadFileCompleted += delegate (object sender, System.ComponentModel.AsyncCompletedEventArgs e)
            {
                // An error's message takes precedence over cancellation; null means the file was
                // written in full.
                string strErr = e.Error != null ? e.Error.Message : (e.Cancelled ? "The download was cancelled." : null);
                // The client is disposed before listeners run, so they cannot reuse it.
                cwc.Dispose();
                if (DownloadFileCompleted != null)
                {
                    DownloadFileCompleted(this, new DownloadCompletedEventArgs { strID = cstrID, strErr = strErr });
                }
            };
            // A null or relative URL throws here, before the download starts, and then neither
            // event is raised.
            cwc.DownloadFileAsync(new Uri(strURL), strFileName);
        }

        public void DownloadCancel()
        {
            if (cwc != null)
            {
                cwc.CancelAsync();
            }
        }
    }
}
