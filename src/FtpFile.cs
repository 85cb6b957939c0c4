/*
 * Describes one file moving between the local machine and a remote server: its names and paths,
 * the connection settings used for it, and progress fields that the SFTP upload and download
 * callbacks fill in while a transfer runs. Only members marked DataMember are written by a
 * DataContractSerializer, so streams, clients, LeftTime and UploadTime stay in memory.
 * FtpFileCollection keeps these records in an observable list and raises its own events when one
 * goes through its Add or RemoveAt.
 */
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization;

namespace SelreTo
{
    [DataContract]
    public class FtpFile
    {
        [DataMember]
        public string SourceFileName {
            get;
            set;
        }
        [DataMember]
        public string FilePath {
            get;
            set;
        }
        public long FileSizeByte { get; set; }

        public FileStream FileStream { get; set; }

        [DataMember]
        public string NewFileName {
            set;
            get;
        }
        [DataMember]
        public string Server { set; get; }
        [DataMember]
        public int Port { set; get; }

        [DataMember]
        public string UserName { set; get; }
        [DataMember]
        public string Password { set; get; }
        [DataMember]
        public string Directory { get; set; }
        [DataMember]
        public string EncryptStr { get; set; }
        [DataMember]
        public string SID { get; set; }
        [DataMember]
        public string ErrorMsg { set; get; }

        /// <summary>
        /// SFTPOperation.ActionUpdate sets this to 3 once upload progress rounds to 100.
        /// </summary>
        [DataMember]
        public int FileState { set; get; }

        [DataMember]
        public double FileSize { set; get; }

        [DataMember]
        public string Md5Code { set; get; }

        [DataMember]
        public double Md5Percent { set; get; }

        [DataMember]
        public double UploadPercent { set; get; }

        [DataMember]
        public double Speed { set; get; }

        public double LeftTime { set; get; }

        [DataMember]
        public bool Completed { set; get; }

        /// <summary>
        /// This is a public field rather than a property, and DataContract serialization still
        /// includes it because it carries DataMember.
        /// </summary>
        [DataMember]
        public bool Paused;
        public DateTime UploadTime { set; get; }

        [DataMember]
        public bool Downloading { set; get; }
        [DataMember]
        public double DownloadPercent { set; get; }

        [DataMember]
        public double DownloadSpeed { set; get; }

        [DataMember]
        public double DownloadLeftTime { set; get; }

        [DataMember]
        public bool Exist { set; get; }

        public bool Deleted;
        //FTP控件
        public FTPClient fc { set; get; }
        public FTPClient Old_fc { set; get; }

        //sftp
        public SFTPHelper.SFTPOperation sfc { set; get; }
        public SFTPHelper.SFTPOperation Old_sfc { set; get; }

        //文件格式
        [DataMember]
        public double FileType { set; get; }
    }

    public class FtpFileCollection : ObservableCollection<FtpFile>
    {
        public event EventHandler FileAdded;
        public event EventHandler FileRemoved;


        /// <summary>
        /// These methods hide the base ones with new, so FileAdded and FileRemoved fire only when
        /// the call goes through a FtpFileCollection reference. Calls through ObservableCollection
        /// or IList reach the base methods and skip them. Before removal, an attached FTP client
        /// has its stream closed and is detached from the record.
        /// </summary>
        public new void RemoveAt(int index)
        {
            FtpFile file = this[index];
            if (file.fc != null)
            {
                file.fc.CloseStream();
                file.fc = null;
                file = null;
            }
            base.RemoveAt(index);
            if (FileRemoved != null)
                FileRemoved(this, null);

        }
        public new void Add(FtpFile item)
        {
            base.Add(item);

            if (FileAdded != null)
                FileAdded(this, null);
        }

        /// <summary>
        /// Exposes the wrapped list itself, so changes made through it raise no collection
        /// notifications.
        /// </summary>
        public IList<FtpFile> FileList
        {
            get { return Items; }
        }


    }
}
