using System;
using System.IO;

namespace SelreTo
{
    //在线程中开始下载FTP文件
    public class DownloadDelegate
    {
        public FtpFile DownloadFile { get; set; }
        public Stream LocalStream { get; set; }

        public event EventHandler Start;

        /// <summary>
        /// Only raises Start; with no subscriber nothing happens.
        /// </summary>
        public void StartDownload()
        {
            if (Start != null)
                Start(this, null);
        }
    }
}
