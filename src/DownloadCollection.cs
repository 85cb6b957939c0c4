using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace SelreTo
{
    /// <summary>
    /// Starts every HttpDownloadFile and raises AllFilesFinished once, when all of them have
    /// reported completion.
    /// </summary>
    public class DownloadCollection : ObservableCollection<HttpDownloadFile>
    {
        private readonly HashSet<HttpDownloadFile> finished = new HashSet<HttpDownloadFile>();
        private bool raised;

        public ControlObject co { get; set; }

        public event EventHandler AllFilesFinished;

        //下载的文件名，逗号分隔
        public string fileNames
        {
            get { return string.Join(",", this.Select(d => d.FileName ?? Path.GetFileName(d.SavePath))); }
        }

        //开始下载全部文件，全部完成后触发一次AllFilesFinished
        public void StartDownload(string cookie)
        {
            if (Count == 0)
                return;
            lock (finished)
            {
                finished.Clear();
                raised = false;
            }
            // Loops over a copy so a handler that runs synchronously cannot disturb the
            // enumeration.
            foreach (HttpDownloadFile file in this.ToList())
            {
                // Files that are already complete count at once, so a collection whose files are
                // all done still raises the event.
                if (file.Completed)
                {
                    FileFinished(file, null);
                    continue;
                }
                file.DownloadComplete += FileFinished;
                file.StartDownload(cookie);
            }
        }

        private void FileFinished(object sender, EventArgs e)
        {
            lock (finished)
            {
                finished.Add((HttpDownloadFile)sender);
                // The set ignores repeat reports, and raised limits the event to one call per
                // StartDownload.
                if (raised || finished.Count < Count)
                    return;
                raised = true;
            }
            // Raised outside the lock so handlers do not run while other files' reports wait on
            // it.
            if (AllFilesFinished != null)
                AllFilesFinished(this, null);
        }
    }
}
