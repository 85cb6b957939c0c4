/*
 * Holds a large set of settings and runtime state in ControlObject, each identified by an IntPtr
 * Handle. It keeps those objects in an observable list that can find one by that handle written as
 * text. It also pairs an integer field type with a string value for the myvaluestaoda dictionary.
 * Nothing here validates or copies data: callers fill the properties and later get the same object
 * back through getByHandle.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Imaging;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;
using NetCoreServer;
namespace SelreTo
{
    /// <summary>
    /// Every member is an auto-property with no initializer. Reference-typed members such as the
    /// collections, the dictionaries and encode start as null, and numbers and flags start at zero
    /// or false until a caller assigns them.
    /// </summary>
    public class ControlObject
    {
        /// <summary>
        /// This is the only member the collection searches on. If two objects share the same
        /// Handle, getByHandle can never reach the one added later.
        /// </summary>
        public IntPtr Handle { get; set; }
        public bool canuploadnext { get; set; }
        public bool isWork { get; set; }
        public string Type { get; set; }
        public string sid { get; set; }
        public bool IsActive { get; set; }
        public string callbackquerystrings { get; set; }
        public FileCollection _files { get; set; }
        public DownloadCollection _downloadfiles { get; set; }
        public WaterMarkCollection wc { get; set; }
        public object AdvanceWord { get; set; }
        public NameValueCollection param { get; set; }
        public Dictionary<string, string> fileoperation { get; set; }
        public Dictionary<string, string> editoroperation { get; set; }
        public System.Text.Encoding encode { get; set; }
        public long SocketTimeOut { get; set; }
        public string http_url { get; set; }
        public string MainDocUNID { get; set; }
        public string UserName { get; set; }
        public string NeedQinggao { get; set; }
        public string ContentNeedProtect { get; set; }
        public string DocForm { get; set; }
        public string DbPath { get; set; }
        public bool UseRevise { get; set; }
        public string UpinfoDocId { get; set; }
        public double MaxFileSize { get; set; }
        public string GRCUploadUrl { get; set; }
        public string GRCReadUrl { get; set; }
        public string GRCUploadParam { get; set; }
        public string GRCSession { get; set; }
        public int MaxAttachCount { get; set; }
        public string DraftNameAndPos { get; set; }
        public string OriginalNameAndPos { get; set; }
        public bool SetTakeLogConfig { get; set; }
        public bool MultiText { get; set; }
        public string RefuseFileExtends { get; set; }
        public string AcceptFileExtends { get; set; }
        public string Languages { get; set; }
        public string DownloadType { get; set; }
        public bool UseMark { get; set; }
        public bool ContentNeedFormate { get; set; }
        public string temp_dir { get; set; }
        public string env_dir { get; set; }
        public string savepath { get; set; }
        public string newfilename { get; set; }
        public string newfilepath { get; set; }
        public string pagepicpath { get; set; }
        public string watermarkpath { get; set; }
        public string watermark { get; set; }
        public string pageheader { get; set; }
        public string headerspace { get; set; }
        public string pageheaderpath { get; set; }
        public string pagenum { get; set; }
        public string savepathtemplate { get; set; }
        public bool NeedUpdateToForm { get; set; }
        public bool IsMaximization { get; set; }
        public bool DeleteNotation { get; set; }
        public string TaoDaType { get; set; }
        public bool SetIEConfig { get; set; }
        public int DirDeleteTime { get; set; }
        public string FileFilter { get; set; }
        public string Cookie { get; set; }
        public string strPreViewUrl { get; set; }
        public string Callback { get; set; }
        public HttpsCacheSession sslsession { get; set; }
        public HttpCacheSession httpsession { get; set; }
        public HttpResponse Response { get; set; }
        public string ZipName { get; set; }
        public string hegaovalue { get; set; }
        public string UploadUrl { get; set; }
        public string ReadUrl { get; set; }
        public string ReadUpdUrl { get; set; }
        public string ReadFileDocUrl { get; set; }
        public string EditorUploadUrl { get; set; }
        public string EditorReadUrl { get; set; }
        public string EditorReadUpdUrl { get; set; }
        public string EditorReadFileDocUrl { get; set; }
        public int uploadNo { get; set; }
        public int imgCount { get; set; }
        public string model_url { get; set; }
        public string olddocname { get; set; }
        public string base_host { get; set; }
        public string FileType { get; set; }
        public string localUserName { get; set; }
        public string wordpsw { get; set; }
        public string template_url { get; set; }
        public IndiFileInfo MyFileInfo { get; set; }
        public bool IsHasMark { get; set; }
        public string FilesStatus { get; set; }
        public bool startjob { get; set; }
        public int uploadfilecount { get; set; }
        public int ActionType { get; set; }
        public string HTML { get; set; }
        public string ModifyFields { get; set; }
        public string watermarkparam { get; set; }
        public bool NeedSaveMark { get; set; }
        public Dictionary<string, FieldValue> myvaluestaoda { get; set; }
    }
    #region 集合类


    /// <summary>
    /// Deriving from ObservableCollection means adds and removals made through it raise
    /// CollectionChanged and PropertyChanged for listeners.
    /// </summary>
    public class ControlObjectCollection : System.Collections.ObjectModel.ObservableCollection<ControlObject>
    {
        /// <summary>
        /// Exposes the inner list itself rather than a copy. Inserts or removals made through
        /// ControlList change the collection but raise no change notifications.
        /// </summary>
        public IList<ControlObject> ControlList
        {
            get
            {
                return this.Items;
            }
        }

        /// <summary>
        /// These new methods hide the base ones and only forward to them. Behaviour is therefore
        /// the same whether the caller holds a ControlObjectCollection or a base-typed reference.
        /// </summary>
        public new void Add(ControlObject item)
        {
            base.Add(item);

        }
        public new void Remove(ControlObject item)
        {
            base.Remove(item);

        }
        public new void RemoveAt(int index)
        {
            base.RemoveAt(index);

        }
        /// <summary>
        /// Scans in insertion order and returns the first match, or null if none matches.
        /// IntPtr.ToString gives the decimal form, so the argument must be written in decimal
        /// digits: a handle of 0x1A2B matches only "6699", not "0x1A2B" or "1a2b".
        /// </summary>
        public ControlObject getByHandle(string handle)
        {
            foreach (ControlObject item in this)
            {
                if (item.Handle.ToString().Equals(handle))
                {
                    return item;
                }
            }
            return null;
        }


    }
    #endregion
    /// <summary>
    /// Plain pair held as values in ControlObject.myvaluestaoda. Its single constructor needs both
    /// parts, so there is no parameterless way to create one.
    /// </summary>
    public class FieldValue
    {
        public int FieldType { get; set; }
        public string Value { get; set; }
        public FieldValue(int filedtype, string value)
        {
            FieldType = filedtype;
            Value = value;
        }
    }

}
