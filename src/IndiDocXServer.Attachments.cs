/*
 * Manages the attachment side of a document session held in a ControlObject. CreateParamAndUrl
 * fills the session from the static param request values and derives the read, upload and update
 * URLs, and the pick, submit, rename, reclassify and delete handlers then act on its _files
 * collection. File picking runs on its own STA thread, checks each chosen file and replies by
 * wrapping JSON in the session's Callback name, while the other steps reply with fixed script
 * calls. Every reply goes through sslsession when it is set, otherwise through httpsession, and
 * nothing is sent when both are null. The static fields addoredit, CanUpload and FilesStatus carry
 * state from SelectUserFiles into AddToFilelist.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using iTextSharp.text.pdf;
using System.Linq;
using System.Collections.Generic;

namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        //创建参数
        private static void CreateParamAndUrl(ref ControlObject co)
        {
            // Any parse failure below, such as Convert.ToBoolean or Convert.ToInt32 on a malformed
            // value, jumps to getError and leaves every later field at its previous value, so the
            // order of the assignments decides what is still set.
            try
            {
                co.Cookie = param["cookie"];
                // When base_host is empty, co.base_host is not assigned and only the shared static
                // Referer is taken from the request.
                if (!string.IsNullOrEmpty(param["base_host"]))
                {
                    co.base_host = param["base_host"].Trim();
                    m_CreateDebugLogTxt("base_host的值为：" + param["base_host"].Trim(), true);
                }
                else
                {
                    Referer = param["Referer"];
                }

                // Each call starts the session with a new empty attachment collection and cleared
                // paths and status.
                co._files = new FileCollection();
                co.model_url = "";
                co.savepath = "";
                co.savepathtemplate = "";
                co.FilesStatus = "";

                //参数赋值有问题时进行处理
                co.SetTakeLogConfig = !string.IsNullOrEmpty(param["SetTakeLogConfig"]) ? Convert.ToBoolean(param["SetTakeLogConfig"]) : true;
                co.strPreViewUrl = !string.IsNullOrEmpty(param["strPreViewUrl"]) ? param["strPreViewUrl"] : "";
                co.MainDocUNID = param["MainDocUNID"];
                co.UserName = param["UserName"];
                co.DocForm = param["DocForm"];
                co.DbPath = param["DbPath"];
                co.UpinfoDocId = param["UpinfoDocId"];
                // The parameter is in megabytes: "5" gives 5 * 1024 * 1024 = 5242880 bytes, and a
                // missing value or one that converts to 0 falls back to 20971520 bytes, which is
                // 20 MB. The product is int arithmetic, so values of 2048 or more wrap around.
                co.MaxFileSize = !string.IsNullOrEmpty(param["MaxFileSize"]) ? Convert.ToInt32(param["MaxFileSize"]) * 1024 * 1024 : 20971520;
                if (co.MaxFileSize == 0) co.MaxFileSize = 20971520;
                // Unlike the other numeric settings, this one is converted without an emptiness
                // test, and a value that converts to 0 means the default limit of 10 files.
                co.MaxAttachCount = Convert.ToInt32(param["MaxAttachCount"]) != 0 ? Convert.ToInt32(param["MaxAttachCount"]) : 10;
                co.DraftNameAndPos = !string.IsNullOrEmpty(param["DraftNameAndPos"]) ? param["DraftNameAndPos"] : "痕迹&L";
                co.OriginalNameAndPos = !string.IsNullOrEmpty(param["OriginalNameAndPos"]) ? param["OriginalNameAndPos"] : "原始稿&L";
                // Extension lists are pipe-separated, and each entry is a dot plus a lowercase
                // extension, because SelectUserFiles compares entries with the lower-cased
                // FileInfo.Extension by exact equality. The default refuses .exe, .com and .nsf.
                co.RefuseFileExtends = !string.IsNullOrEmpty(param["RefuseFileType"]) ? param["RefuseFileType"] : ".exe|.com|.nsf";
                co.AcceptFileExtends = !string.IsNullOrEmpty(param["AcceptFileType"]) ? param["AcceptFileType"] : "";
                co.UseMark = !string.IsNullOrEmpty(param["UseMark"]) ? Convert.ToBoolean(param["UseMark"]) : true;
                co.ContentNeedFormate = !string.IsNullOrEmpty(param["ContentNeedFormate"]) ? Convert.ToBoolean(param["ContentNeedFormate"]) : true;
                co.IsMaximization = !string.IsNullOrEmpty(param["IsMaximization"]) ? Convert.ToBoolean(param["IsMaximization"]) : true;
                co.NeedUpdateToForm = !string.IsNullOrEmpty(param["NeedUpdateToForm"]) ? Convert.ToBoolean(param["NeedUpdateToForm"]) : false;
                co.DeleteNotation = !string.IsNullOrEmpty(param["deletenotation"]) ? Convert.ToBoolean(param["deletenotation"]) : false;
                co.TaoDaType = !string.IsNullOrEmpty(param["TaoDaType"]) ? param["TaoDaType"] : "copy";
                // A non-empty GRCUploadUrl switches the session encoding to UTF-8 in the next
                // step, where otherwise the system default code page is used, and it also changes
                // how UploadUrl is built below.
                co.GRCUploadUrl = !string.IsNullOrEmpty(param["GRCUploadUrl"]) ? param["GRCUploadUrl"] : "";
                //判断是否为新的公文模块
                if (!string.IsNullOrEmpty(co.GRCUploadUrl)) co.encode = Encoding.UTF8; else co.encode = Encoding.Default;
                co.GRCReadUrl = !string.IsNullOrEmpty(param["GRCReadUrl"]) ? param["GRCReadUrl"] : "";
                co.GRCUploadParam = !string.IsNullOrEmpty(param["GRCUploadParam"]) ? param["GRCUploadParam"] : "";
                co.GRCSession = !string.IsNullOrEmpty(param["GRCSession"]) ? param["GRCSession"] : "";
                //差别软件版本设置公文客户端
                co.SetIEConfig = !string.IsNullOrEmpty(param["SetIEConfig"]) ? Convert.ToBoolean(param["SetIEConfig"]) : true;
                //允许添加多个正文
                co.MultiText = !string.IsNullOrEmpty(param["MultiText"]) ? Convert.ToBoolean(param["MultiText"]) : false;
                //是否开启修订
                co.UseRevise = !string.IsNullOrEmpty(param["UseRevise"]) ? Convert.ToBoolean(param["UseRevise"]) : false;
                //用于控制保留缓存中的附件文件的时间，让用户可以在文档关闭后再打开起作用
                co.DirDeleteTime = !string.IsNullOrEmpty(param["DirDeleteTime"]) ? Convert.ToInt32(param["DirDeleteTime"]) : 100;
                co.FileFilter = !string.IsNullOrEmpty(param["FileFilter"]) ? param["FileFilter"] : "Word文件|*.doc;*.docx;*.wps|所有文件(*.*)|*.*";
                //设置读取页面
                co.ReadUrl = string.IsNullOrEmpty(co.GRCReadUrl) ? co.base_host + "/" + co.DbPath + "/" + co.DocForm + "?open" : co.base_host + co.GRCReadUrl + "?open";
                // Both URLs use the path base_host/DbPath/DocForm unless a GRC URL is given, in
                // which case that URL is appended to base_host with no slash added. For example,
                // base_host H, DbPath D and DocForm F give H/D/F?OpenForm&Seq=1 here and
                // H/D/F?open for ReadUrl.
                co.UploadUrl = string.IsNullOrEmpty(co.GRCUploadUrl) ? co.base_host + "/" + co.DbPath + "/" + co.DocForm + "?OpenForm&Seq=1" : co.base_host + co.GRCUploadUrl + "?OpenForm&Seq=1";
                // ReadUpdUrl always uses the DbPath form with a literal /0/ segment and
                // UpinfoDocId, whatever GRC settings are present.
                co.ReadUpdUrl = co.base_host + "/" + co.DbPath + "/0/" + co.UpinfoDocId + "?OpenDocument";

                //附件客户端
                string UpdateUrl = string.Empty;
                // When the grcuploadurl parameter is empty the executable URL is
                // base_host/SelreTo.exe; otherwise it is GRCReadUrl with frmIndiDocs replaced by
                // SelreTo.exe. The next steps turn SelreTo.exe into update/{0}, a format template
                // written to the Update section of the INI file.
                if (string.IsNullOrEmpty(param["grcuploadurl"]))
                    UpdateUrl = co.base_host + "/SelreTo.exe";
                else
                    UpdateUrl = co.base_host + co.GRCReadUrl.Replace("frmIndiDocs", "SelreTo.exe");
                // ini is shared static state and is recreated from iniPath on every call, before
                // the template is written.
                ini = new INIClass(iniPath);
                string sUpdateUrl = UpdateUrl.Replace("SelreTo.exe", "update/{0}");
                ini.IniWriteValue("Update", "UpdateUrl", sUpdateUrl);


                //存储加载齐全的editor。
                co.editoroperation = new Dictionary<string, string>();
                // The dictionary is new, so these six distinct keys cannot collide, and the values
                // are stored exactly as the request gives them.
                co.editoroperation.Add("EditorMainDocUNID", param["EditorMainDocUNID"]);
                co.editoroperation.Add("EditorUserName", param["EditorUserName"]);
                co.editoroperation.Add("EditorDocForm", param["EditorDocForm"]);
                co.editoroperation.Add("EditorDbPath", param["EditorDbPath"]);
                co.editoroperation.Add("resourcepath", param["resourcepath"]);
                co.editoroperation.Add("EditorFromDB", param["EditorFromDB"]);
               

            }
            catch (Exception ex)
            {
                // Errors are passed to getError instead of propagating, so the caller cannot tell
                // that the session may be only partly configured.
                getError(ex);
            }
        }

        //添加文件
        public static void AddFile(int FileCatNum, bool isselect, ControlObject co)
        {
            try
            {

                // Categories -1 and -5 open a single-file picker and every other category allows
                // multiple selection, though SelectUserFiles can still override this.
                bool multi = true;
                if (FileCatNum == -1 || FileCatNum == -5)
                {
                    multi = false;
                }
                // The dialog runs on a separate thread, so this call returns at once and the
                // outcome reaches the client later through the session callback, not through a
                // return value.
                Thread t = new Thread(delegate()
                {
                    SelectUserFiles(multi, FileCatNum, co.FileFilter, isselect, co);
                });
                // Windows Forms common dialogs such as OpenFileDialog need a single-threaded
                // apartment, so STA must be set before Start.
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }

        //选择文件时定位焦点到选择窗口
        private static void positionOpenDialog()
        {
            // Polls for a window titled 打开 up to 200 times, 10 ms apart, and returns silently
            // after about two seconds if none appears.
            int tries = 0;
            IntPtr ptr = new IntPtr(0);
            m_CreateDebugLogTxt("开始查找打开的窗口", true);
            ptr = FindWindowByCaption(ptr, "打开");
            while (ptr == new IntPtr(0))
            {
                if ((++tries) > 200) return;
                Thread.Sleep(10);
                ptr = FindWindowByCaption(ptr, "打开");
            }
            m_CreateDebugLogTxt("选择文件窗口的句柄为" + ptr.ToString(), true);
            // Waits half a second after the handle is found, then makes that window topmost
            // through WindowAction.
            System.Threading.Thread.Sleep(500);
            WindowAction.SetTopomost(ptr);
        }

        //选择文件
        private static void SelectUserFiles(bool multi, int catnum, string FileFilter, bool isselect, ControlObject curco)
        {
            try
            {
                // Marks the following AddToFilelist calls as additions; addoredit is a shared
                // static that AddToFilelist copies into each new IndiFileInfo.
                addoredit = "add";
                // Pipe-separated names of the files already attached, used below to refuse
                // duplicates by exact, case-sensitive name match.
                string newfiles = curco.fileoperation["files"];
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Multiselect = multi;
                //设置只能附带一个附件
                if (catnum == -1)
                {
                    // Category -1 gets the configured FileFilter and a single selection. Other
                    // categories get a filter only when an accept list exists, and otherwise keep
                    // the dialog with no filter.
                    dialog.Multiselect = false;
                    dialog.Filter = FileFilter;
                }
                else
                {
                    if (!string.IsNullOrEmpty(curco.AcceptFileExtends))
                    {
                        string filefilter = string.Empty;
                        foreach (string extend in curco.AcceptFileExtends.Split("|".ToCharArray()))
                        {
                            if (!string.IsNullOrEmpty(extend))
                                filefilter += "*" + extend + ";";
                        }
                        // For AcceptFileExtends ".doc|.pdf" the loop builds "*.doc;*.pdf;", giving
                        // the filter ".doc;.pdf;|*.doc;*.pdf;", with the display text first and
                        // the pattern second. Empty entries from a leading or doubled pipe are
                        // skipped.
                        dialog.Filter = filefilter.Replace("*", "") + "|" + filefilter;
                    }
                    
                }
                // The overrides run in order, so MultiText wins: when it is set, even categories
                // -1 and -5 allow several files.
                if (catnum == -5) dialog.Multiselect = false;
                //设置允许多选
                if (curco.MultiText) dialog.Multiselect = true;
                //判断是否有正在上传的内容
                CanUpload = true;
                // If any attachment of this session is still uploading, the picker is not shown
                // and the client gets message ZZSCWJ instead.
                foreach (IndiFileInfo fileinfo in curco._files)
                {
                    if (fileinfo.Uploading)
                        CanUpload = false;
                }
                if (!CanUpload)
                {
                    closeSeletProcess(curco, "ZZSCWJ", "");
                }
                else
                {
                    // The dialog is owned by ForegroundWindow.Instance, and cancelling leads to
                    // the empty-message reply in the else branch.
                    if (dialog.ShowDialog(IndiDocXServer.ForegroundWindow.Instance) == DialogResult.OK)
                    {
                        m_CreateDebugLogTxt("选择文件", true);
                        List<string> fileerror = new List<string>();
                        List<string> nullfilelist = new List<string>();
                        List<string> bigfilelist = new List<string>();
                        List<string> splitchangefilelist = new List<string>();
                        List<string> nojoinupfilelist = new List<string>();
                        List<string> noupfilefilelist = new List<string>();
                        // Resets the per-selection state; FilesStatus collects the accepted paths
                        // that are sent back at the end.
                        curco.uploadfilecount = 0;
                        FilesStatus = string.Empty;
                        foreach (string filenames in dialog.FileNames)
                        {
                            if (curco.MaxAttachCount > 0)
                            {
                                // The count check compares the whole selection with
                                // MaxAttachCount, so it fires on the first iteration before any
                                // file is examined. Choosing 12 files with the default limit of 10
                                // sends CGXZSL with argument 10, and no file is added.
                                if (curco.MaxAttachCount < dialog.FileNames.Count())
                                {
                                    closeSeletProcess(curco, "CGXZSL", curco.MaxAttachCount.ToString());
                                    return;
                                }
                            }
                            FileInfo info = new FileInfo(filenames);
                            FileStream fs = null;
                            try
                            {
                                // The checks run in a fixed order, and each rejection records the
                                // name in its own list and moves to the next file: already
                                // attached, empty, larger than MaxFileSize, a comma or apostrophe
                                // in the name, a refused extension, an extension not accepted.
                                if (!string.IsNullOrEmpty(newfiles))
                                {
                                    bool noupfile = true;
                                    foreach (string file in newfiles.Split(new char[] { '|' }))
                                    {
                                        if (info.Name.Equals(file))
                                        {
                                            noupfile = false;
                                            break;
                                        }
                                    }
                                    if (!noupfile)
                                    {
                                        CanUpload = true;
                                        noupfilefilelist.Add(info.Name);
                                        continue;
                                    }
                                }
                                //文件不允许为空，不允许过大
                                if (info.Length == 0)
                                {
                                    CanUpload = true;
                                    nullfilelist.Add(info.Name);
                                    continue;
                                }
                                // MaxFileSize is in bytes. With the default 20971520, a file of
                                // exactly 20 MB passes and one byte more is refused.
                                if (info.Length > curco.MaxFileSize)
                                {
                                    CanUpload = true;
                                    bigfilelist.Add(info.Name);
                                    continue;
                                }
                                if (info.Name.IndexOf(',') > -1 || info.Name.IndexOf('\'') > -1)
                                {
                                    CanUpload = true;
                                    splitchangefilelist.Add(info.Name);
                                    continue;
                                }
                                
                                //附件类型检查
                                //1.判断是否有禁止上传文件类型RefuseFileType
                                //2.判断是否限制上传文件类型AcceptFileType
                                if (!string.IsNullOrEmpty(curco.RefuseFileExtends))
                                {
                                    bool nojoinup = false;
                                    foreach (string ns in curco.RefuseFileExtends.Split("|".ToCharArray()))
                                    {
                                        // Matching is exact against the lower-cased extension
                                        // including its dot, so an entry written as EXE or without
                                        // the dot never matches.
                                        if (ns.Equals(info.Extension.ToLower()))
                                        {
                                            nojoinup = true;
                                        }
                                    }
                                    if (nojoinup)
                                    {
                                        nojoinupfilelist.Add(info.Name);
                                        continue;
                                    }
                                }
                                if(!string.IsNullOrEmpty(curco.AcceptFileExtends))
                                {
                                    // Here the default is rejection: a file passes only when some
                                    // non-empty accept entry equals its extension. A file with no
                                    // extension has an empty Extension, so it is refused whenever
                                    // an accept list exists.
                                    bool nojoinup = true;
                                    foreach (string ns in curco.AcceptFileExtends.Split("|".ToCharArray()))
                                    {
                                        if (!string.IsNullOrEmpty(ns))
                                        {
                                            if (ns.Equals(info.Extension.ToLower()))
                                            {
                                                nojoinup = false;
                                            }
                                        }
                                    }
                                    if (nojoinup)
                                    {
                                        nojoinupfilelist.Add(info.Name);
                                        continue;
                                    }
                                }
                                // Reaching this point means the file passed every check; CanUpload
                                // is cleared while the file is opened and added.
                                CanUpload = false;

                                string path = info.FullName;
                                FileAttributes attrs = File.GetAttributes(path);
                                // The value from ShowDriveType is compared with the DriveType enum
                                // and decides how the file is probed.
                                int driveType = ShowDriveType(path);
                                //如果是网络驱动器或内存盘，以只读方式打开
                                if (driveType == ((int)System.IO.DriveType.Network) || driveType == ((int)System.IO.DriveType.Ram))
                                {
                                    // Files on network and RAM drives are only opened for reading,
                                    // and their attributes are left untouched.
                                    fs = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                                }
                                else
                                {
                                    // Clearing the attributes first lets a read-only local file be
                                    // opened with the default read-write access; the saved
                                    // attributes are restored afterwards.
                                    File.SetAttributes(path, FileAttributes.Normal);
                                    try
                                    {
                                        // A read-write open fails if another program holds the
                                        // file, and such a file goes to the fileerror list. If a
                                        // copy with the same name is already in temp_dir, that
                                        // copy is opened instead, so a locked cached copy is
                                        // rejected the same way.
                                        fs = File.Open(path, FileMode.Open);
                                        if (File.Exists(curco.temp_dir + "\\" + info.Name))
                                        {
                                            //先关闭所选文件的流，再检查缓存中的同名文件
                                            fs.Close();
                                            fs = File.Open(curco.temp_dir + "\\" + info.Name, FileMode.Open);
                                        }
                                    }
                                    catch
                                    {
                                        fileerror.Add(info.Name);
                                        continue;
                                    }
                                }
                                // The stream only tests access, and for the drive types handled
                                // above this condition closes it before AddToFilelist copies the
                                // file.
                                if (!(!fs.CanWrite && driveType != ((int)System.IO.DriveType.Network)) || driveType == ((int)System.IO.DriveType.Ram))
                                {
                                    fs.Close();
                                    fs = null;
                                }
                                // Restores the attributes saved earlier, for local drives only,
                                // since network and RAM files were never changed.
                                if (driveType != ((int)System.IO.DriveType.Network) && driveType != ((int)System.IO.DriveType.Ram)) System.IO.File.SetAttributes(path, attrs);
                                // With isselect false, the file is copied into temp_dir and added
                                // to _files right away. With isselect true, only its path is
                                // returned to the client.
                                if (!isselect)
                                {
                                    AddToFilelist(info.Name, info.FullName, catnum, true,ref curco);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any other failure closes the probe stream, logs the exception
                                // and reports the file as unopenable under WJYJDK.
                                if (fs != null)
                                {
                                    fs.Close();
                                    fs = null;
                                }
                                CanUpload = true;
                                //检查或添加出错的文件按无法打开提示，不作为上传路径返回
                                getError(ex);
                                fileerror.Add(info.Name);
                            }
                        }
                        // Each non-empty rejection list sends its own callback reply, in the order
                        // TJCM, WJYJDK, WJDXWL, WJDXXZ, TSFH, WJBXSC, with names joined by commas.
                        // The path reply below is still sent afterwards, even when every file was
                        // rejected.
                        if (noupfilefilelist.Count != 0)
                        {
                            closeSeletProcess(curco, "TJCM", string.Join(",", noupfilefilelist));
                        }
                        if (fileerror.Count != 0)
                        {
                            closeSeletProcess(curco, "WJYJDK", string.Join(",", fileerror));
                        }
                        if (nullfilelist.Count != 0)
                        {
                            closeSeletProcess(curco, "WJDXWL", string.Join(",", nullfilelist));
                        }
                        if (bigfilelist.Count != 0)
                        {
                            closeSeletProcess(curco, "WJDXXZ", string.Join(",", bigfilelist));
                        }
                        if (splitchangefilelist.Count != 0)
                        {
                            closeSeletProcess(curco, "TSFH", string.Join(",", splitchangefilelist));
                        }
                        if (nojoinupfilelist.Count != 0)
                        {
                            closeSeletProcess(curco, "WJBXSC", string.Join(",", nojoinupfilelist));
                        }
                        // A file is accepted when its name is in none of the rejection lists, and
                        // the full paths of accepted files are joined with pipes, for example
                        // C:\a.doc|C:\b.doc.
                        foreach (string filenames in dialog.FileNames)
                        {
                            FileInfo info = new FileInfo(filenames);
                            //被拒绝的附件不作为上传路径返回
                            if (noupfilefilelist.Contains(info.Name) || fileerror.Contains(info.Name) || nullfilelist.Contains(info.Name) || bigfilelist.Contains(info.Name) || splitchangefilelist.Contains(info.Name) || nojoinupfilelist.Contains(info.Name))
                                continue;
                            // needuploadcount is a shared static counter, raised once for each
                            // accepted file.
                            needuploadcount++;
                            if (string.IsNullOrEmpty(FilesStatus))
                                FilesStatus = info.FullName;
                            else
                                FilesStatus += "|" + info.FullName;
                        }
                        m_CreateDebugLogTxt("此时上传的附件路径为：" + FilesStatus, true);
                        // The path list is encoded as UTF-8 bytes in Base64 under the key
                        // querystring, so pipes and non-ASCII names survive the trip, and it is
                        // wrapped as Callback(json) for the client to run.
                        string json = JsonHepler.StrinToJson(base64Encode(FilesStatus), "querystring");
                        //从OA修改成JS包裹调用函数的方式，使用函数拦截调用。
                        byte[] buffer = Encoding.Default.GetBytes(curco.Callback + "(" + json + ")");
                        // Round-trips through Encoding.Default, the system code page, so
                        // characters that page cannot represent are replaced before the reply is
                        // sent.
                        json = Encoding.Default.GetString(buffer, 0, buffer.Length);
                        // sslsession takes precedence over httpsession, and when neither is set no
                        // reply is sent.
                        if (curco.sslsession != null)
                            curco.sslsession.SendResponseAsync(curco.Response.MakeGetResponse(json));
                        else if (curco.httpsession != null)
                            curco.httpsession.SendResponseAsync(curco.Response.MakeGetResponse(json));
                    }
                    else
                    {
                        // A cancelled dialog replies with an empty message number and empty
                        // arguments.
                        closeSeletProcess(curco, "", "");
                    }
                }
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }

        /// <summary>
        /// 将字符串加密为Base64数据
        /// </summary>
        /// <param name="data">待加密字符串</param>
        /// <returns>加密结果</returns>
        public static string base64Encode(string data)
        {
            try
            {
                // Encodes the UTF-8 bytes: "ab" becomes bytes 0x61 0x62 and the result YWI=. A
                // null string makes GetBytes throw, and the error is rethrown as a plain Exception
                // whose message starts with Error in base64Encode.
                byte[] encData_byte = Encoding.UTF8.GetBytes(data);

                string encodedData = Convert.ToBase64String(encData_byte);

                return encodedData;

            }

            catch (Exception e)
            {

                throw new Exception("Error in base64Encode" + e.Message);

            }

        }

        //返回客户端消息
        public static void closeSeletProcess(ControlObject co, string messageno, string messageargs)
        {
            // Builds JSON with an empty querystring plus messageno and messageargs, for example
            // messageno WJBCZ with empty arguments.
            string json = JsonHepler.StrinToJson("", "querystring", messageno, @"messageno", messageargs, @"messageargs");
            //从OA修改成JS包裹调用函数的方式，使用函数拦截调用。
            byte[] buffer = Encoding.Default.GetBytes(co.Callback + "(" + json + ")");
            // Uses the same code-page round trip and session choice as the reply at the end of
            // SelectUserFiles.
            json = Encoding.Default.GetString(buffer, 0, buffer.Length);
            if (co.sslsession != null)
                co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
            else if (co.httpsession != null)
                co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
        }

        //全部检查完成,新建一个方法做是否有文件打开的检查
        private static void checkFilesOpen(ControlObject co)
        {
            string json = "";
            // Sends ErrorOccurred once for every attachment whose local file exists but cannot be
            // opened, so several locked files give several replies. AllFilePost follows in every
            // case, and startjob is cleared at the end.
            foreach (IndiFileInfo info in co._files)
            {
                // Attachments whose local file does not exist are skipped, not reported.
                if (File.Exists(info.LocalFilePath))
                {
                    m_CreateDebugLogTxt("检测是否打开LocalFilePath=" + info.LocalFilePath, true);
                    if (!FileState.CheckFileCanOpen(info.LocalFilePath))
                    {
                        json = "slCtl.Content.Files.ErrorOccurred()";
                        if (co.sslsession != null)
                            co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                        else if (co.httpsession != null)
                            co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                    }
                }
                
            }
            //全部检查完成
            json = "slCtl.Content.Files.AllFilePost()";
            if (co.sslsession != null)
                co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
            else if (co.httpsession != null)
                co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
            co.startjob = false;
        }

        private static string getFileInfos(ControlObject co)
        {
            // Builds a pipe-terminated list of file names, for example "a.doc|b.xls|". The result
            // is an empty string when nothing qualifies or when the collection is null or empty.
            string noupdatesfiles = "";
            if (co._files != null && co._files.Count > 0)
            {
                foreach (IndiFileInfo d in co._files)
                {
                    // A file that is missing or cannot be opened is always listed. An openable one
                    // is listed only when it has a stored OldMd5 that differs from its current
                    // hash and its extension is not .pdf in any letter case.
                    if (File.Exists(d.LocalFilePath) && FileState.CheckFileCanOpen(d.LocalFilePath))
                    {
                        FileInfo info = new FileInfo(d.LocalFilePath);
                        if (!string.IsNullOrEmpty(d.OldMd5))
                        {
                            string newmd5 = ReadLocalFileMd5(d.LocalFilePath);
                            m_CreateDebugLogTxt("oldmd5=" + d.OldMd5 + "   newmd5=" + newmd5, true);
                            if (d.OldMd5 != newmd5)
                            {
                                string extendname = Path.GetExtension(d.LocalFilePath);
                                if (!extendname.ToLower().Equals(".pdf"))
                                {
                                    noupdatesfiles += d.FileName + "|";
                                }
                            }
                        }
                    }
                    else
                    {
                        noupdatesfiles += d.FileName + "|";
                    }
                }
            }
            return noupdatesfiles;
        }

        //提交附件
        private static void doFileUpload(ControlObject co, bool needcheck)
        {
            //检查是否有存储路径
            if (!CheckFile(co)) return;

            // When CheckFile rejects the session, the method returns before any reply is sent and
            // before startjob is touched.
            string json = "";
            co.uploadfilecount = 0;
            if (co._files != null && co._files.Count > 0)
            {
                // startjob stays true while the collection is processed and is cleared at the end
                // of the method, after every branch.
                co.startjob = true;
                bool canupload = true;
                bool showerror = true;
                // With needcheck, the first attachment that still needs uploading and is either
                // locked by another program or already uploading stops the submit. The user sees a
                // message box, the client gets attachSubmitError(), and showerror prevents a
                // second reply.
                if (needcheck)
                {
                    foreach (IndiFileInfo d in co._files)
                    {
                        if (File.Exists(d.LocalFilePath))
                        {
                            if (!FileState.CheckFileCanOpen(d.LocalFilePath) && d.NeedUpdate)
                            {
                                CanUpload = true;
                                canupload = false;
                                showerror = false;
                                MessageBox.Show(IndiDocXServer.ForegroundWindow.Instance, "请关闭打开文件：【" + d.FileName + "】的应用程序！然后重新提交！");
                                json = "attachSubmitError()";
                                if (co.sslsession != null)
                                    co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                                else if (co.httpsession != null)
                                    co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                                break;
                            }
                            else if (d.Uploading && d.NeedUpdate)
                            {
                                CanUpload = true;
                                canupload = false;
                                showerror = false;
                                MessageBox.Show(IndiDocXServer.ForegroundWindow.Instance, "【" + d.FileName + "】正在上传中! 请稍候!");
                                json = "attachSubmitError()";
                                if (co.sslsession != null)
                                    co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                                else if (co.httpsession != null)
                                    co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                                break;
                            }
                        }
                    }
                }
                if (canupload)
                {
                    foreach (IndiFileInfo d in co._files)
                    {
                        m_CreateDebugLogTxt("处理附件=" + d.FileName, true);
                        // Attachments without a local path are taken to be in temp_dir under their
                        // file name.
                        if (string.IsNullOrEmpty(d.LocalFilePath) && d.NeedUpdate)
                        {
                            d.LocalFilePath = co.temp_dir + "\\" + d.FileName;
                        }
                        if (File.Exists(d.LocalFilePath) && FileState.CheckFileCanOpen(d.LocalFilePath))
                        {
                            FileInfo info = new FileInfo(d.LocalFilePath);
                            // A stored OldMd5 that no longer matches the current hash marks an
                            // edited file for upload; files without an OldMd5 keep their current
                            // NeedUpdate.
                            if (!string.IsNullOrEmpty(d.OldMd5))
                            {
                                string newmd5 = ReadLocalFileMd5(d.LocalFilePath);
                                m_CreateDebugLogTxt("oldmd5=" + d.OldMd5 + "   newmd5=" + newmd5, true);
                                if (d.OldMd5 != newmd5)
                                {
                                    d.NeedUpdate = true;
                                }
                            }
                            m_CreateDebugLogTxt("附件本地路径=" + d.LocalFilePath, true);
                            // This runs after the hash check, so a changed file that is not
                            // editable online is still not uploaded.
                            if (!d.AllowOnlineEdit)
                                d.NeedUpdate = false;
                            d.Cookie = co.Cookie;
                            d.Callback = co.Callback;
                            // Files that need uploading are reset to not completed, and every file
                            // that is not completed is counted, including ones whose NeedUpdate is
                            // cleared just after.
                            if (d.NeedUpdate)
                                d.Completed = 0;
                            if (d.Completed == 0)
                            {
                                co.uploadfilecount += 1;
                                // Without needcheck, locked files do not stop the submit; they are
                                // left out instead, with the count taken back and NeedUpdate
                                // cleared.
                                if (!needcheck)
                                {
                                    if (!FileState.CheckFileCanOpen(d.LocalFilePath))
                                    {
                                        co.uploadfilecount -= 1;
                                        d.NeedUpdate = false;
                                    }
                                }
                                //判断公文的时候是否需要更新pdf。
                                string extendname = Path.GetExtension(d.LocalFilePath);
                                // A marked PDF is not re-uploaded, though it stays counted in
                                // uploadfilecount.
                                if (d.IsHasMark && extendname.ToLower().Equals(".pdf") && d.NeedUpdate)
                                {
                                    d.NeedUpdate = false;
                                }
                            }
                            m_CreateDebugLogTxt("更新状态NeedUpdate=" + d.NeedUpdate.ToString(), true);
                        }
                    }
                    // If any file was counted, the whole collection is handed to UploadFiles. If
                    // none was, the client gets wfeditorSubmitOver() straight away.
                    if (co.uploadfilecount > 0)
                        co._files.UploadFiles(co);
                    else
                    {
                        //一个附件不上传
                        json = "wfeditorSubmitOver()";
                        if (co.sslsession != null)
                            co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                        else if (co.httpsession != null)
                            co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                    }
                }
                else
                {
                    if (showerror)
                    {
                        json = "wfeditorSubmitOver()";
                        if (co.sslsession != null)
                            co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                        else if (co.httpsession != null)
                            co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                    }
                }
            }
            else
            {
                json = "wfeditorSubmitOver()";
                if (co.sslsession != null)
                    co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(json));
                else if (co.httpsession != null)
                    co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(json));
            }
            co.startjob = false;
        }

        //检测文件是否上传完成
        public bool CheckFileUpdated(ControlObject co)
        {
            // Returns true when no attachment still has NeedUpdate set, which includes an empty
            // collection; the first pending file ends the scan.
            bool result = true;
            foreach (IndiFileInfo file in co._files)
            {
                if (file.NeedUpdate)
                {
                    result = false;
                    break;
                }
            }
            return result;
        }

        public static string AddToFilelist(string TackFileName, string filepath, int catnum, bool needupload, ref ControlObject co)
        {
            // The record is created before the try so that a value can be returned even when a
            // later step fails. In that case the file is not added to _files, because Add is the
            // last step.
            IndiFileInfo fileinfo = new IndiFileInfo();
            try
            {
                fileinfo.addoredit = addoredit;
                // The new Unid from UtilTool.GenUnid is how later rename, reclassify and delete
                // requests find this file through fileoperation["fileunid"].
                fileinfo.Unid = UtilTool.GenUnid(20);
                fileinfo.MainDocUnid = co.MainDocUNID;
                fileinfo.FileName = TackFileName;
                fileinfo.Cookie = co.Cookie;
                fileinfo.Callback = co.Callback;
                fileinfo.ReadUrl = co.ReadUrl;
                fileinfo.UploadUrl = co.UploadUrl;
                fileinfo.CatNum = catnum;
                // The working copy lives in temp_dir under the bare name. An existing file there
                // is kept, not overwritten, while Size is still read from the source path.
                fileinfo.LocalFilePath = co.temp_dir + "\\" + TackFileName;
                if (!File.Exists(fileinfo.LocalFilePath)) File.Copy(filepath, fileinfo.LocalFilePath, true);
                fileinfo.Size = UtilTool.getFileSize(filepath);
                fileinfo.Type = Path.GetExtension(TackFileName);
                fileinfo.FileType = co.FileType;
                fileinfo.CreateTime = DateTime.Now;
                fileinfo.UpdateTime = DateTime.Now;
                fileinfo.DownloadTime = DateTime.Now;
                fileinfo.LockUser = "0";
                fileinfo.CreateInfo = co.UserName + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                fileinfo.UpdateInfo = co.UserName + "于" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "创建.";
                fileinfo.Completed = 0;
                fileinfo.UserName = co.UserName;

                // With needupload false, the record is marked doAdd and FilesStatus restarts with
                // this entry. With needupload true, the entry is appended, so two calls give
                // entry1|entry2|.
                if (!needupload)
                    fileinfo.doAdd = true;
                else
                    fileinfo.doAdd = false;

                // New files always start as pending, editable uploads.
                fileinfo.NeedUpdate = true;
                fileinfo.AllowOnlineEdit = true;
                
                //设置锁定人和RTF模板
                co.model_url = "";
                fileinfo.TemplateUrl = "";
                // ReadFileDocUrl targets agtFindDocUnid, with the main document UNID and the new
                // file Unid as query parameters.
                string tmpurl = co.base_host + "/" + co.DbPath + "/agtFindDocUnid?openagent&maindocunid=" + co.MainDocUNID + "&fileunid=" + fileinfo.Unid;
                fileinfo.ReadFileDocUrl = tmpurl;
                // The upload string is converted to JSON and added to the shared FilesStatus.
                fileinfo.Querystring = fileinfo.CreateUploadStr();
                string filestr = JsonHepler.String2Json(fileinfo.Querystring);
                if (!needupload)
                    FilesStatus = filestr + "|";
                else
                    FilesStatus += filestr + "|";
                co._files.Add(fileinfo);
            }
            catch (Exception ex)
            {
                getError(ex);
            }
            return fileinfo.Unid;
        }

        //重命名附件
        public static void RenamaFile(ControlObject co)
        {
            try
            {
                // The target is found by fileoperation["fileunid"], and an unknown id replies
                // WJBCZ.
                IndiFileInfo fileinfo = co._files.getFileByUnid(co.fileoperation["fileunid"]);
                //新文件名只取文件名部分，复制的附件留在临时目录内
                string newname = Path.GetFileName(co.fileoperation["newname"]);
                if (fileinfo != null)
                {
                    //创建附件时加载的都是新附件所以需要进行转换
                    if (!string.IsNullOrEmpty(fileinfo.DocUnid) && fileinfo.DocUnid.IndexOf("XXXXXXXXXXXXX") < 0 && fileinfo.DocUnid.Length < 15)
                    {
                        // When DocUnid is set, does not contain the literal marker and is shorter
                        // than 15 characters, it replaces Unid for this request, and the previous
                        // Unid is kept in OldUnid.
                        fileinfo.OldUnid = fileinfo.Unid;
                        fileinfo.Unid = fileinfo.DocUnid;
                    }
                    //复制附件到temp目录
                    if (!File.Exists(co.temp_dir + "\\" + newname) && File.Exists(fileinfo.LocalFilePath))
                        File.Copy(fileinfo.LocalFilePath, co.temp_dir + "\\" + newname);
                    // The copy is made only when the new name is free and the old file exists.
                    // LocalFilePath points at the new name either way, and the old copy stays on
                    // disk.
                    fileinfo.LocalFilePath = co.temp_dir + "\\" + newname;
                    fileinfo.Cookie = co.Cookie;
                    fileinfo.NeedUpdate = true;
                    fileinfo.Callback = co.Callback;
                    // Rename is called after NeedUpdate is set, so the renamed file counts as
                    // pending for CheckFileUpdated.
                    fileinfo.Rename(newname, co);
                }
                else
                {
                    closeSeletProcess(co, "WJBCZ", "");
                }
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }

        //重新分类
        public static void RecatnumFile(ControlObject co)
        {
            try
            {
                IndiFileInfo fileinfo = co._files.getFileByUnid(co.fileoperation["fileunid"]);
                // catnum must parse as an int; a non-numeric value makes Convert.ToInt32 throw,
                // and the exception goes to getError.
                string catnum = co.fileoperation["catnum"];
                if (fileinfo != null)
                {
                    //创建附件时加载的都是新附件所以需要进行转换
                    if (!string.IsNullOrEmpty(fileinfo.DocUnid) && fileinfo.DocUnid.IndexOf("XXXXXXXXXXXXX") < 0 && fileinfo.DocUnid.Length < 15)
                    {
                        // This is the same DocUnid-to-Unid swap as in RenamaFile.
                        fileinfo.OldUnid = fileinfo.Unid;
                        fileinfo.Unid = fileinfo.DocUnid;
                    }
                    fileinfo.Cookie = co.Cookie;
                    fileinfo.Callback = co.Callback;
                    fileinfo.ReCatNum(Convert.ToInt32(catnum), co);
                }
                else
                {
                    closeSeletProcess(co, "WJBCZ", "");
                }
            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }


        //删除附件
        public static void DeleteFile(ControlObject co)
        {
            try
            {
                IndiFileInfo fileinfo = co._files.getFileByUnid(co.fileoperation["fileunid"]);
                // The local file is deleted only when its path contains temp_dir, so a file
                // outside the cache stays on disk.
                if (fileinfo != null)
                {
                    //如果本地还存在附件，则删除本地附件
                    if (File.Exists(fileinfo.LocalFilePath) && fileinfo.LocalFilePath.IndexOf(co.temp_dir) > -1)
                    {
                        File.Delete(fileinfo.LocalFilePath);
                    }
                    //创建附件时加载的都是新附件所以需要进行转换
                    if (!string.IsNullOrEmpty(fileinfo.DocUnid) && fileinfo.DocUnid.IndexOf("XXXXXXXXXXXXX") < 0 && fileinfo.DocUnid.Length < 15)
                    {
                        fileinfo.OldUnid = fileinfo.Unid;
                        fileinfo.Unid = fileinfo.DocUnid;
                    }
                    fileinfo.Cookie = co.Cookie;
                    fileinfo.Callback = co.Callback;
                    // Delete runs before Remove, so if Delete throws, the record stays in _files
                    // and the exception goes to getError.
                    fileinfo.Delete(co);
                    co._files.Remove(fileinfo);
                }
                else
                {
                    // A missing id replies SCBCZ here, a different code from the WJBCZ used by the
                    // rename and reclassify handlers.
                    closeSeletProcess(co, "SCBCZ", "");
                }

            }
            catch (Exception ex)
            {
                getError(ex);
            }
        }
    }
}
