using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NetCoreServer;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        //页面请求的分发：按sid找到控件对象，在STA线程中执行对应的操作
        public void DispatchRequest(string url, HttpResponse response, HttpCacheSession httpsession, HttpsCacheSession sslsession)
        {
            // Finds or creates the control object for the request's sid and runs the action on a
            // separate thread, so the request thread returns at once.
            try
            {
                string path;
                NameValueCollection nvc;
                ParseUrl(url, out path, out nvc);
                // Slashes are trimmed so that "/init/" and "init" select the same action.
                path = path.Trim('/');
                param = nvc;
                // A missing sid becomes "", so all requests without one share a single control
                // object.
                string sid = param["sid"] ?? "";
                ControlObject co = controls.FirstOrDefault(c => c.sid == sid);
                // "init" always replaces an existing object for the sid, discarding its earlier
                // state.
                if (co == null || path == "init")
                {
                    if (co != null) controls.Remove(co);
                    co = new ControlObject();
                    co.sid = sid;
                    // Both sides are full paths, so the prefix check compares normalized paths. A
                    // sid such as "..\x" resolves outside tempbase and is rejected, while an empty
                    // sid gives tempbase itself, which is allowed.
                    string tempbase = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "SelreTo"));
                    co.temp_dir = Path.GetFullPath(Path.Combine(tempbase, sid));
                    //页面的临时文件夹须在SelreTo临时目录之内
                    if (co.temp_dir != tempbase && !co.temp_dir.StartsWith(tempbase + Path.DirectorySeparatorChar))
                        throw new ArgumentException("sid=" + sid);
                    Directory.CreateDirectory(co.temp_dir);
                    CreateParamAndUrl(ref co);
                    initFTPClient();
                    controls.Add(co);
                }
                co.Response = response;
                co.httpsession = httpsession;
                co.sslsession = sslsession;
                co.Callback = param["callback"];
                // A non-numeric actiontype throws here and goes to getError before any thread
                // starts.
                co.ActionType = !string.IsNullOrEmpty(param["actiontype"]) ? Convert.ToInt32(param["actiontype"]) : 0;
                co.Languages = param["languages"];
                co.ZipName = param["zipname"];
                co._downloadfiles = new DownloadCollection { co = co };
                initFileinfo(ref co);
                // These always hold the object of the latest request, whichever action is still
                // running.
                activeco = co;
                ftpco = co;
                //param按线程保存，操作线程使用本次请求的参数
                Thread t = new Thread(() => { param = nvc; RunAction(path, co); });
                // COM objects and WinForms dialogs used by the actions need a single-threaded
                // apartment.
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }

        /// <summary>
        /// Each path maps to one action. Unknown paths are only logged, and no response is sent for
        /// them.
        /// </summary>
        private void RunAction(string path, ControlObject co)
        {
            try
            {
                switch (path)
                {
                    case "init": SendValue(co, "", ""); break;
                    case "AddFile": AddFile(ToInt(param["catnum"]), ToBool(param["isselect"]), co); break;
                    case "doFileUpload": doFileUpload(co, true); break;
                    case "checkFilesOpen": checkFilesOpen(co); break;
                    case "RenamaFile": RenamaFile(co); break;
                    case "RecatnumFile": RecatnumFile(co); break;
                    case "DeleteFile": DeleteFile(co); break;
                    case "ActionFile": ActionFile(co); break;
                    case "SaveFileToLocal": SaveFileToLocal(co); break;
                    case "SaveFileToLocalSilent": SaveFileToLocalSilent(co); break;
                    case "SaveMultiFiles": SaveMultiFiles(co); break;
                    case "CompareDoctments": CompareDoctments(param["fileinfoa"], param["fileinfob"], co); break;
                    case "MergeDocuments": SettingsDocuments(param["fileinfoa"], param["fileinfob"], "Merge", co); break;
                    case "ImportDocToEditor": ImportDocToEditor(ToBool(param["showselect"]), co); break;
                    case "getDocLables": SendValue(co, getDocLables(param["fname"], co), "doclables"); break;
                    case "getFileInfos": SendValue(co, getFileInfos(co), "noupdatesfiles"); break;
                    case "CheckFileUpdated": SendValue(co, CheckFileUpdated(co).ToString(), "fileupdated"); break;
                    case "ChooseFile": ChooseFile(co); break;
                    case "UpdateFTPFile": UpdateFTPFile(filelist, co); break;
                    case "DownloadFTPFile": DownloadFTPFile(param["filepos"], co); break;
                    case "AddExistFile": SendValue(co, AddExistFile(param["filename"], param["md5code"], ToInt(param["filesize"]), param["newfilename"], param["serverinfos"]), "fileinfo"); break;
                    case "RemoveAllFiles": RemoveAllFiles(); SendValue(co, "", ""); break;
                    case "getVersion": SendValue(co, getVersion(), "version"); break;
                    default: m_CreateDebugLogTxt("未知的请求=" + path, true); break;
                }
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }

        //返回值以callback({"key":"value"})发回页面，key为空时返回callback()
        private static void SendValue(ControlObject co, string value, string key)
        {
            string json = string.IsNullOrEmpty(key) ? "" : JsonHepler.StrinToJson(JsonHepler.String2Json(value), key);
            // The round trip through the Default encoding replaces characters it cannot represent.
            byte[] bytes = Encoding.Default.GetBytes(co.Callback + "(" + json + ")");
            json = Encoding.Default.GetString(bytes, 0, bytes.Length);
            if (co.sslsession != null) co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
            else if (co.httpsession != null) co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
        }

        private static int ToInt(string s)
        {
            // Null or empty gives 0, and any other non-integer text throws FormatException.
            return string.IsNullOrEmpty(s) ? 0 : Convert.ToInt32(s);
        }

        private static bool ToBool(string s)
        {
            // Null or empty gives false. Text other than "true" or "false" in any case throws
            // FormatException.
            return !string.IsNullOrEmpty(s) && Convert.ToBoolean(s);
        }
    }
}
