/*
 * Holds the state of one attachment and runs its server operations: upload, update, rename,
 * re-categorize, attribute change, lock/unlock and delete. Each entry method sets the private
 * Action code and builds the private querystring from tag pairs such as <file_unid>…</file_unid>.
 * Most paths then read ReadUrl through a WebReader, and wr_OnReadComplete posts querystring plus
 * FileStream to UploadUrl as a multipart form; Upload posts directly without that read.
 * ReadFileDocUnid reads back the document unid, adds a callback entry to the shared ControlObject
 * and, once its file counter reaches zero, answers the waiting HTTP or SSL session. Progress and
 * errors go to a per-day text log.
 */
using System;
using System.Linq;
using System.Text;
using NetCoreServer;
using System.IO;
using System.Web;
using System.Runtime.InteropServices;


namespace SelreTo
{
    public class IndiFileInfo
    {
        /// <summary>
        /// Tag string sent as the "querystring" form field. The public Querystring property is a
        /// separate copy that only the upload paths set, and ReadDocUnidComplete reads it later.
        /// </summary>
        private string querystring;   // 传到Notes后台里的字符串

        public string resource { get; set; }   // 可编辑打开文件的地址
        public string base_host { get; set; }
        public string DbPath { get; set; }
        public string resourcepath { get; set; }
        public string FromDB { get; set; }      // 从上传还是下载过来的
        public int OpenStat { get; set; }
        
        /// <summary>
        /// Operation code set by the entry methods: 0 new upload (addoredit is "add"), 1 update, 2
        /// delete, 3 lock/unlock, 4 rename or re-categorize. CreateUploadStr branches on it, and it
        /// is passed to MsMultiPartForm with every post.
        /// </summary>
        private int Action;
        /// <summary>
        /// Name of the form field that carries the file bytes. wr_OnReadComplete takes it from the
        /// page it read, while Upload assigns a fixed value.
        /// </summary>
        private string inputfileid;

        public bool IsHasMark { get; set; }
        public string Unid { get; set; }   // 数据库里的文件Unid
        public string OldUnid { get; set; }   // 数据库里的文件Unid
        public string DocUnid { get; set; }   // 主文档的Unid

        public string FileName { get; set; }

        /// <summary>
        /// Shared by every file of one request: it holds the session to answer, the count of files
        /// still pending, the collected callback strings and the upload settings.
        /// </summary>
        public ControlObject co { get; set; } //保存控件信息
        public string uploadNo { get; set; }       // 文件上传记录的号码

        public string Querystring { get; set; }

        public string TemplateUrl { get; set; }  // RTF模板地址

        public string Callback { get; set; }
        public string Cookie { get; set; }

        public string MainDocUnid { get; set; }  // 保存附件的主文档Unid
        public int Size { get; set; }    // 文件的大小
        public string CreateInfo { get; set; }

        public string UpdateInfo { get; set; }
        
        public string addoredit { get; set; }
        public string CusAttributes { get; set; }  // 文件的自定义属性
        public string Type { get; set; }        // 文件类型如.doc
        public string Ext { get; set; }        // 类型是否可编辑
        public string FileServerUrl { get; set; }        // 提供文件网址
        public string FileType { get; set; }   // 文件类型如0:非正式版/打印归档  1:归档   2:正式版
        public string ReadUrl { get; set; }    // 编辑的文件网址
        public string ReadFileDocUrl { get; set; }  //读取返回上传后的文档unid
        public string UploadUrl { get; set; }

        public string responsestring { get; set; }  // Notes端返回的字符串
        public Stream FileStream { get; set; }  // 要上传文件的文件对象

        public DateTime CreateTime { get; set; }
        public DateTime UpdateTime { get; set; }
        public string FileCreateTime { get; set; }
        public string FileUpdateTime { get; set; }
        public DateTime DownloadTime { get; set; }
        public bool AllowPrint { get; set; }       // 打印权限
        public bool AllowSaveAs { get; set; }
        public bool DoUpdate { get; set; }
        public double Percent { get; set; }           // 传输进度
        public int EditModel { get; set; }      // 编辑模式
        public bool AllowOnlineEdit { get; set; }    // 在线编辑是否有相应的在线服务器
        public string LockUser { get; set; }    // 文件锁定人
        public string UserName { get; set; }   // 用户姓名
        public int Completed { get; set; } //是否上传完成
        public bool Uploading { get; set; }       // 是否正在上传文件
        public bool doAdd { get; set; }         // 采用Add而不是edit方式
        public int CatNum { get; set; }       // 附件归档分类，对应数据库的CatNum
        /// <summary>
        /// Open-state codes 0 to 4. They are mutable static fields, so every instance sees the same
        /// values.
        /// </summary>
        public static int mc_FILEOPENSTATE_NOTOPEN = 0;
        public static int mc_FILEOPENSTATE_OPENED = 1;
        public static int mc_FILEOPENSTATE_NEW = 2;
        public static int mc_FILEOPENSTATE_DELED = 3;
        public static int mc_FILEOPENSTATE_READONLY = 4;
        public bool UseMark { get; set; }   //使用盖章否
        public bool IsDianjv { get; set; }   //点聚盖章否
        public bool Locked { get; set; }
        public bool CreateFromTemplate { get; set; }
        public bool IsGaizhang { get; set; }   //是否是盖章文档，影响登记顺序，原文可以删除
        public string TaodaInfo { get; set; }   //盖章情况记录


        public bool NeedUpdate { get; set; }  //是否需要更新
        public bool UpdateComplete { get; set; }   //是否更新完毕
        public string LocalFilePath { get; set; }  // 本地文件全路径名

        public string saveAsPath { get; set; }      // 另存文件路径
        public bool NeedLock { get; set; }      // 是否需要锁定
        public bool NeedUnLock { get; set; }   // 是否需要解锁
        public bool NeedCheckFZDM { get; set; }   //是否需要检查复制代码

        public string DownloadPermission { get; set; }  //属性，下载权限

        public string TargetPath { get; set; }

        public bool ShowWord { get; set; }

        public string OldMd5 { get; set; }

        public string NewMd5 { get; set; } 
        /// <summary>
        /// Only Locked is set here. Every other member starts at its type default, so CreateTime
        /// formats as "0001-01-01 00:00:00" until it is assigned.
        /// </summary>
        public IndiFileInfo()
        {
            Locked = false;
        }

        public string ReturnString { get; set; }


        //以下是用于返回信息的属性
        public bool Changed { get; set; }

        public int SortNum { get; set; }
        public string CallBackString { get; set; }

        public decimal AcitveWord { get; set; }

        public decimal AcitveDoc { get; set; }

        /// <summary>
        /// Concatenates fields into tag pairs without escaping them. A null field gives an empty
        /// element, for example "&lt;Unid&gt;&lt;/Unid&gt;".
        /// </summary>
        public string All()
        {
            StringBuilder SBString = new StringBuilder();
            SBString.Append("<Unid>" + Unid + "</Unid>");

            SBString.Append("<DocUnid>" + DocUnid + "</DocUnid>");

            SBString.Append("<FileName>" + FileName + "</FileName>");
            SBString.Append("<Size>" + Size.ToString() + "</Size>");
            SBString.Append("<CreateInfo>" + CreateInfo + "</CreateInfo>");
            SBString.Append("<UpdateInfo>" + UpdateInfo + "</UpdateInfo>");
            SBString.Append("<Type>" + Type + "</Type>");
            SBString.Append("<CatNum>" + CatNum.ToString() + "</CatNum>");
            SBString.Append("<Ext>" + Ext + "</Ext>");
            return SBString.ToString();
        }

        // 从web中读取得到文件的unid
        public void ReadFileDocUnid()
        {
            // Starts an asynchronous read of ReadFileDocUrl using the stored Cookie. co must
            // already be set, because both the reader and ReadDocUnidComplete use it.
            WebReader wr = new WebReader(ReadFileDocUrl, co);

            wr.OnReadComplete += ReadDocUnidComplete;
            wr.ReadPage(Cookie);
        }




        // 读取文件信息
        private void ReadDocUnidComplete(object sender, EventArgs e)
        {
            try
            {
                WebReader wr = (WebReader)sender;
                String str = wr.Content;
                String startTag = "<mydiv>";
                String endTag = "</mydiv>";
                String updateinfoStart = "<updateinfo>";
                String updateinfoEnd = "</updateinfo>";


                // Empty content skips all steps, including the counter decrement, so this file
                // never lets the response go out.
                if (!string.IsNullOrEmpty(str))
                {

                    // Each value is the text between the first opening tag and the next closing
                    // tag. For "<mydiv>ABC</mydiv>", Substring(start + 7, end - start - 7) yields
                    // "ABC". A missing tag makes the search or Substring throw, which lands in the
                    // catch below.
                    int start = str.IndexOf(startTag);
                    int end = str.IndexOf(endTag, start);
                    int updateinfcheckstart = str.IndexOf(updateinfoStart);
                    int updateinfoend = str.IndexOf(updateinfoEnd, updateinfcheckstart);
                    DocUnid = str.Substring(start + startTag.Length, end - start - startTag.Length);
                    UpdateInfo = str.Substring(updateinfcheckstart + updateinfoStart.Length, updateinfoend - updateinfcheckstart - updateinfoStart.Length);

                    // The unid is appended as one more tag to the upload Querystring and converted
                    // by JsonHepler. The result is added to co.callbackquerystrings with a '|'
                    // separator, so entries from several files accumulate there.
                    string temp = JsonHepler.String2Json(Querystring + "<doc_unid>" + DocUnid + "</doc_unid>");
                    co.callbackquerystrings += temp + "|";

                    this.m_CreateTimeLogTxt("读取docunid减一之前=" + co.uploadfilecount.ToString());
                    // co.uploadfilecount holds the number of files still expected. With three
                    // files it goes 2, 1, 0, and only the read that reaches zero or below sends
                    // the response.
                    co.uploadfilecount -= 1;

                    this.m_CreateTimeLogTxt("读取docunid=" + co.uploadfilecount.ToString());

                    if (co.uploadfilecount <= 0)
                    {
                        // The collected entries are wrapped under the key "querystring" and placed
                        // in Callback(...), which forms a script-call style response.
                        var callbackquerystrings = JsonHepler.StrinToJson(co.callbackquerystrings, "querystring");
                        // The round trip through Encoding.Default turns characters that the system
                        // ANSI code page cannot represent into replacement characters.
                        byte[] bytes = System.Text.Encoding.Default.GetBytes(Callback + "(" + callbackquerystrings + ")");
                        callbackquerystrings = System.Text.Encoding.Default.GetString(bytes, 0, bytes.Length);

                        // The SSL session takes precedence over the plain HTTP one. If neither is
                        // set, no response is sent.
                        if (co.sslsession != null) co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(callbackquerystrings));
                        else if (co.httpsession != null) co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(callbackquerystrings));
                        this.m_CreateTimeLogTxt("callbackquerystrings=" + co.callbackquerystrings);
                    }


                    // Set after every successful parse, whether or not the response went out.
                    co.canuploadnext = true;


                    //<sheet>附件预览
                    if (!string.IsNullOrEmpty(co.strPreViewUrl))
                    {
                        this.m_CreateTimeLogTxt("准备调用附件预转换请求");
                        System.Net.HttpWebRequest previewrequest;
                        // FileServerUrl wins when set. Otherwise the path is
                        // base_host/DbPath/(vwIndiDocs_Attach)/DocUnid/$file/ followed by
                        // Unid+Type, so Unid "A1" and Type ".doc" end in "$file/A1.doc". The whole
                        // URL is appended to strPreViewUrl without encoding.
                        string url = !string.IsNullOrEmpty(FileServerUrl) ? FileServerUrl : co.base_host + "/" + co.DbPath + "/(vwIndiDocs_Attach)/" + DocUnid + "/$file/" + Unid + Type;
                        previewrequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(co.strPreViewUrl + url);
                        previewrequest.CookieContainer = new System.Net.CookieContainer();
                        // The Cookie header is split on ';' and each part on '='. A value that
                        // itself holds '=' is rebuilt from everything after the first '=', so
                        // "b=x=y" gives name "b" and value "x=y". Values containing a comma are
                        // quoted because System.Net.Cookie rejects bare commas.
                        string[] cookSplit = Cookie.Split(';');
                        foreach (string cookie in cookSplit)
                        {
                            string[] cookArray = cookie.Split('=');
                            string cook_value = cookArray[1].Trim();
                            if (cookArray.Length > 2) cook_value = cookie.Substring(cookArray[0].Length + 1, cookie.Length - cookArray[0].Length - 1).Trim();
                            string cookievalue = cook_value;

                            if (cookievalue.IndexOf(",") != -1)
                            {
                                cookievalue = "\"" + cookievalue + "\"";
                            }
                            previewrequest.CookieContainer.Add(new Uri(co.strPreViewUrl + url), new System.Net.Cookie(cookArray[0].Trim(), cookievalue)); //新建cooki,添加信息
                        }

                        previewrequest.Method = "get";
                        // 异步请求
                        previewrequest.BeginGetResponse(new AsyncCallback(ReadHttpResponseCallback), previewrequest);

                    }
                    //</sheet>
                }

            }
            catch (Exception ex)
            {
                // The failure flags NeedUpdate. If it happened before the decrement, the file
                // counter is left unchanged.
                this.m_CreateTimeLogTxt("读取docunid报错=" + ex.Message + ex.Source + ex.StackTrace);
                Uploading = false;
                NeedUpdate = true;
            }

        }

        // 从字符串中读取得到文件的unid
        public void ReadFileDocUnid(String responsestring)
        {

        }


        /// <summary>
        /// base64编码(编码)
        /// </summary>
        /// <param name="data">要进行编码的字符串</param>
        /// <returns></returns>
        public static string base64Encode(string data)
        {
            // Converts the string to UTF-8 bytes, then to Base64; "ab" becomes "YWI=". Any
            // failure, including null input, is rethrown as a plain Exception carrying only the
            // message text.
            try
            {
                byte[] encbuff = System.Text.Encoding.UTF8.GetBytes(data);
                string base64Str = Convert.ToBase64String(encbuff);
                return base64Str;
            }
            catch (Exception ep)
            {
                throw new Exception("Error in base64Encode" + ep.Message);
            }
        }


        /// <summary>
        /// base64编码的解码
        /// </summary>
        /// <param name="data">以base64编码过的字符串</param>
        /// <returns></returns>
        public static string base64Decode(string data)
        {
            // Invalid Base64 throws FormatException, which is rethrown with only its message.
            // GetCharCount sizes the char array exactly before decoding.
            try
            {
                System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
                System.Text.Decoder utf8Decode = encoder.GetDecoder();
                byte[] todecode_byte = Convert.FromBase64String(data);
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                string result = new String(decoded_char);
                return result;
            }
            catch (Exception ep)
            {
                throw new Exception("Error in base64Decode" + ep.Message);
            }
        }
        // 创建上传的字符串
        public string CreateUploadAllStr()
        {
            // FileName is entity-encoded for the query string and decoded again at the end, so
            // callers see the plain name. The bullet and no-break-space replacements are not
            // undone, and an exception in between would leave the name encoded. This matches
            // CreateUploadStr except that it adds the NeedUpdate tag.
            FileName = ReplaceFileName(FileName);

            StringBuilder SBString = new StringBuilder();
            // MainDocUnid is a raw prefix placed before the first tag.
            SBString.Append(MainDocUnid);

            string createdateofCreateTime = CreateTime.ToString("yyyy-MM-dd HH:mm:ss");
            string createdateofFileCreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


            // Only a new upload (Action 0) carries the action tag.
            if (Action == 0)
            {
                SBString.Append("<" + gc_STRFILEINFOTAG_ACTION + ">" + gc_STRFILEACTION_NEWONEFILE + "</" + gc_STRFILEINFOTAG_ACTION + ">");
            }

            SBString.Append("<" + gc_STRFILEINFOTAG_UNID + ">" + Unid + "</" + gc_STRFILEINFOTAG_UNID + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_NAME + ">" + FileName + "</" + gc_STRFILEINFOTAG_NAME + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_SIZE + ">" + Size.ToString() + "</" + gc_STRFILEINFOTAG_SIZE + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_COMPLETED + ">" + Completed.ToString() + "</" + gc_STRFILEINFOTAG_COMPLETED + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_DOADD + ">" + doAdd.ToString() + "</" + gc_STRFILEINFOTAG_DOADD + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_CREATE + ">" + CreateTime.ToString("yyyy-MM-dd HH:mm:ss") + "</" + gc_STRFILEINFOTAG_CREATE + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_UPDATE + ">" + UpdateTime.ToString("yyyy-MM-dd HH:mm:ss") + "</" + gc_STRFILEINFOTAG_UPDATE + ">");
            //附件编辑模式
            SBString.Append("<" + gc_STRFILEINFOTAG_EDITMODEL + ">0</" + gc_STRFILEINFOTAG_EDITMODEL + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_LOCKUSER + ">" + LockUser + "</" + gc_STRFILEINFOTAG_LOCKUSER + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_CREATEINFO + ">" + CreateInfo + "</" + gc_STRFILEINFOTAG_CREATEINFO + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_CUSATTRI + ">" + CusAttributes + "</" + gc_STRFILEINFOTAG_CUSATTRI + ">");
            SBString.Append("<" + gc_STRFILEACTION_FILETYPE + ">" + FileType + "</" + gc_STRFILEACTION_FILETYPE + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_USERNAME + ">" + UserName + "</" + gc_STRFILEINFOTAG_USERNAME + ">");

            if (Action == 0)
            {
            }
            else if (Action == 1)
            {
                // For an update, FileUpdateTime is refreshed from the local file's last write
                // time. That format has no leading zero on the month ("-3-05" for March 5), unlike
                // the other timestamps.
                FileInfo info = new FileInfo(LocalFilePath);
                FileUpdateTime = info.LastWriteTime.ToString("yyyy-M-dd HH:mm:ss");
            }
            SBString.Append("<" + gc_STRFILEINFOTAG_LOCALCREATE + ">" + FileCreateTime + "</" + gc_STRFILEINFOTAG_LOCALCREATE + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_LOCALUPDATE + ">" + FileUpdateTime + "</" + gc_STRFILEINFOTAG_LOCALUPDATE + ">");



            SBString.Append("<" + gc_STRFILEINFOTAG_UPDATEINFO + ">" + UpdateInfo + "</" + gc_STRFILEINFOTAG_UPDATEINFO + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_CATNUM + ">" + CatNum.ToString() + "</" + gc_STRFILEINFOTAG_CATNUM + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_EXT + ">" + Ext + "</" + gc_STRFILEINFOTAG_EXT + ">");




            SBString.Append("<" + gc_STRFILEINFOTAG_NEEDUPDATE + ">" + NeedUpdate.ToString() + "</" + gc_STRFILEINFOTAG_NEEDUPDATE + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_ISGAIZHANG + ">" + IsGaizhang.ToString() + "</" + gc_STRFILEINFOTAG_ISGAIZHANG + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_TAODAINFO + ">" + TaodaInfo + "</" + gc_STRFILEINFOTAG_TAODAINFO + ">");


            // Filename恢复
            FileName = HttpUtility.HtmlDecode(FileName);

            return SBString.ToString();
        }

        // 重命名
        public void Rename(string newfilename, ControlObject co)
        {
            // Sets the new name, co and Action 4, then takes the same read-then-post path as other
            // operations, ending in wr_OnReadComplete.
            FileName = newfilename;
            this.co = co;
            Action = 4;
            // CreateRenameStr also appends a rename note to UpdateInfo, so each call makes it
            // longer.
            querystring = CreateRenameStr();
            WebReader wr = new WebReader(ReadUrl, co);
            wr.OnReadComplete += wr_OnReadComplete;
            wr.ReadPage(Cookie);
        }



        // 读取文件信息
        private void ReadHttpResponseCallback(IAsyncResult asynchronousResult)
        {
            // Ends the preview request and closes its response, ignoring the body. Any exception
            // is swallowed.
            System.Net.HttpWebRequest wr = null;
            System.Net.HttpWebResponse myHttpWebResponse = null;
            try
            {
                this.m_CreateTimeLogTxt("发送转换请求结束");

                wr = (System.Net.HttpWebRequest)asynchronousResult.AsyncState;
                myHttpWebResponse = (System.Net.HttpWebResponse)wr.EndGetResponse(asynchronousResult);
                //转换请求只需发出，关闭响应以释放连接
                myHttpWebResponse.Close();
            }
            catch (Exception ex)
            {

            }
        }








        // 修改属性
        public void ReAttributes(string newAttributes)
        {
            // Uses the co already stored and leaves Action unchanged, so the form goes out with
            // whatever code the previous operation set.
            CusAttributes = newAttributes;
            querystring = CreateAttributesStr();
            WebReader wr = new WebReader(ReadUrl, co);
            wr.OnReadComplete += wr_OnReadComplete;
            wr.ReadPage(Cookie);
        }

        // 重新设置附件分类归档
        public void ReCatNum(int catnum, ControlObject co)
        {
            // Stores the new category and co, sets Action 4, and uses the same read-then-post path
            // as Rename.
            CatNum = catnum;
            this.co = co;
            Action = 4;
            querystring = CreateRecatnumStr();
            WebReader wr = new WebReader(ReadUrl, this.co);
            wr.OnReadComplete += wr_OnReadComplete;
            wr.ReadPage(Cookie);
        }
        /// <summary>
        /// Entity-encodes FileName for the query and restores it afterward, the same way as the
        /// upload builders.
        /// </summary>
        private string CreateRenameStr()
        {
            StringBuilder SBString = new StringBuilder();
            FileName = ReplaceFileName(FileName);

            SBString.Append(MainDocUnid);
            SBString.Append("<" + gc_STRFILEINFOTAG_ACTION + ">" + gc_STRFILEACTION_RENAME + "</" + gc_STRFILEINFOTAG_ACTION + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_UNID + ">" + Unid + "</" + gc_STRFILEINFOTAG_UNID + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_NAME + ">" + FileName + "</" + gc_STRFILEINFOTAG_NAME + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_USERNAME + ">" + UserName + "</" + gc_STRFILEINFOTAG_USERNAME + ">");
            var lastedittime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // For UpdateInfo "x" and user "u" this gives "x;u于<now>重命名.". A null UpdateInfo yields
            // a leading ";".
            UpdateInfo = UpdateInfo + ";" + UserName + "于" + lastedittime + "重命名.";
            SBString.Append("<" + gc_STRFILEINFOTAG_UPDATEINFO + ">" + UpdateInfo + "</" + gc_STRFILEINFOTAG_UPDATEINFO + ">");

            FileName = HttpUtility.HtmlDecode(FileName);

            return SBString.ToString();
        }

        /// <summary>
        /// Unlike the rename and upload builders, FileName is inserted here without entity
        /// encoding.
        /// </summary>
        private string CreateRecatnumStr()
        {
            StringBuilder SBString = new StringBuilder();
            SBString.Append(MainDocUnid);
            SBString.Append("<" + gc_STRFILEINFOTAG_ACTION + ">" + gc_STRFILEACTION_RECATNUM + "</" + gc_STRFILEINFOTAG_ACTION + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_UNID + ">" + Unid + "</" + gc_STRFILEINFOTAG_UNID + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_NAME + ">" + FileName + "</" + gc_STRFILEINFOTAG_NAME + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_CATNUM + ">" + CatNum.ToString() + "</" + gc_STRFILEINFOTAG_CATNUM + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_SIZE + ">" + Size.ToString() + "</" + gc_STRFILEINFOTAG_SIZE + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_USERNAME + ">" + UserName + "</" + gc_STRFILEINFOTAG_USERNAME + ">");
            return SBString.ToString();
        }

        /// <summary>
        /// Also inserts FileName and CusAttributes without encoding.
        /// </summary>
        private string CreateAttributesStr()
        {
            StringBuilder SBString = new StringBuilder();
            SBString.Append(MainDocUnid);
            SBString.Append("<" + gc_STRFILEINFOTAG_ACTION + ">" + gc_STRFILEACTION_ATTRIBUTES + "</" + gc_STRFILEINFOTAG_ACTION + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_UNID + ">" + Unid + "</" + gc_STRFILEINFOTAG_UNID + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_NAME + ">" + FileName + "</" + gc_STRFILEINFOTAG_NAME + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_CUSATTRI + ">" + CusAttributes + "</" + gc_STRFILEINFOTAG_CUSATTRI + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_USERNAME + ">" + UserName + "</" + gc_STRFILEINFOTAG_USERNAME + ">");
            return SBString.ToString();
        }

        /// <summary>
        /// HtmlEncode runs first and escapes markup characters. Any remaining code point in
        /// 160–255, 913–982 or 8194–9830 then becomes a numeric entity, so an em dash (8212) turns
        /// into "&amp;#8212;". CJK characters fall outside these ranges and pass through. Null text
        /// throws. The capacity of length plus 10% is only a sizing hint.
        /// </summary>
        public static string HtmlEntitiesEncode(string text)
        {
            char[] chars = HttpUtility.HtmlEncode(text).ToCharArray();
            StringBuilder result = new StringBuilder(text.Length + (int)(text.Length * 0.1));

            foreach (char c in chars)
            {
                int value = Convert.ToInt32(c);
                if ((value > 159 && value < 256) || (value > 912 && value < 983) || (value > 8193 && value < 9831))
                {
                    result.AppendFormat("&#{0};", value);
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// The bullet becomes a middle dot and a no-break space becomes a plain space before
        /// encoding, so "a•b" comes out as "a&amp;#183;b".
        /// </summary>
        public static string ReplaceFileName(string filename)
        {
            string result = IndiFileInfo.HtmlEntitiesEncode(filename.Replace("•", "·").Replace("\xA0", " "));
            return result;
        }
        // 创建上传的字符串
        public string CreateUploadStr()
        {
            // Same layout as CreateUploadAllStr but without the NeedUpdate tag.
            FileName = ReplaceFileName(FileName);

            StringBuilder SBString = new StringBuilder();
            SBString.Append(MainDocUnid);

            string createdateofCreateTime = CreateTime.ToString("yyyy-MM-dd HH:mm:ss");
            string createdateofFileCreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


            if (Action == 0)
            {
                SBString.Append("<" + gc_STRFILEINFOTAG_ACTION + ">" + gc_STRFILEACTION_NEWONEFILE + "</" + gc_STRFILEINFOTAG_ACTION + ">");
            }

            SBString.Append("<" + gc_STRFILEINFOTAG_UNID + ">" + Unid + "</" + gc_STRFILEINFOTAG_UNID + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_NAME + ">" + FileName + "</" + gc_STRFILEINFOTAG_NAME + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_SIZE + ">" + Size.ToString() + "</" + gc_STRFILEINFOTAG_SIZE + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_COMPLETED + ">" + Completed.ToString() + "</" + gc_STRFILEINFOTAG_COMPLETED + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_DOADD + ">" + doAdd.ToString() + "</" + gc_STRFILEINFOTAG_DOADD + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_CREATE + ">" + CreateTime.ToString("yyyy-MM-dd HH:mm:ss") + "</" + gc_STRFILEINFOTAG_CREATE + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_UPDATE + ">" + UpdateTime.ToString("yyyy-MM-dd HH:mm:ss") + "</" + gc_STRFILEINFOTAG_UPDATE + ">");
            //附件编辑模式
            SBString.Append("<" + gc_STRFILEINFOTAG_EDITMODEL + ">0</" + gc_STRFILEINFOTAG_EDITMODEL + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_LOCKUSER + ">" + LockUser + "</" + gc_STRFILEINFOTAG_LOCKUSER + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_CREATEINFO + ">" + CreateInfo + "</" + gc_STRFILEINFOTAG_CREATEINFO + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_CUSATTRI + ">" + CusAttributes + "</" + gc_STRFILEINFOTAG_CUSATTRI + ">");
            SBString.Append("<" + gc_STRFILEACTION_FILETYPE + ">" + FileType + "</" + gc_STRFILEACTION_FILETYPE + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_USERNAME + ">" + UserName + "</" + gc_STRFILEINFOTAG_USERNAME + ">");

            if (Action == 0)
            {
            }
            else if (Action == 1)
            {
                FileInfo info = new FileInfo(LocalFilePath);
                FileUpdateTime = info.LastWriteTime.ToString("yyyy-M-dd HH:mm:ss");
            }
            SBString.Append("<" + gc_STRFILEINFOTAG_LOCALCREATE + ">" + FileCreateTime + "</" + gc_STRFILEINFOTAG_LOCALCREATE + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_LOCALUPDATE + ">" + FileUpdateTime + "</" + gc_STRFILEINFOTAG_LOCALUPDATE + ">");



            SBString.Append("<" + gc_STRFILEINFOTAG_UPDATEINFO + ">" + UpdateInfo + "</" + gc_STRFILEINFOTAG_UPDATEINFO + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_CATNUM + ">" + CatNum.ToString() + "</" + gc_STRFILEINFOTAG_CATNUM + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_EXT + ">" + Ext + "</" + gc_STRFILEINFOTAG_EXT + ">");


            SBString.Append("<" + gc_STRFILEINFOTAG_ISGAIZHANG + ">" + IsGaizhang.ToString() + "</" + gc_STRFILEINFOTAG_ISGAIZHANG + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_TAODAINFO + ">" + TaodaInfo + "</" + gc_STRFILEINFOTAG_TAODAINFO + ">");

            // Filename恢复
            FileName = HttpUtility.HtmlDecode(FileName);

            return SBString.ToString();
        }



        //dom直接提交
        public void dominoUpload(ControlObject co)
        {
            // Only the exact string "add" means a new file; anything else, null included, is
            // treated as an update. Size is not recomputed here, so the size tag carries whatever
            // value it had before.
            this.co = co;
            if (addoredit == "add") Action = 0;
            else Action = 1;
            querystring = CreateUploadStr();
            Querystring = querystring;
            // The file is opened read-only before the page read, and the stream stays open for
            // wr_OnReadComplete to post.
            FileStream = File.Open(LocalFilePath, FileMode.Open, FileAccess.Read);
            WebReader wr = new WebReader(ReadUrl, co);
            wr.OnReadComplete += wr_OnReadComplete;
            wr.ReadPage(Cookie);
        }

        /// <summary>
        /// Posts the file straight to UploadUrl as UTF-8 without reading a page first. Any
        /// exception is only logged.
        /// </summary>
        public void Upload(ControlObject co)
        {
            try
            {



                this.co = co;
                if (addoredit == "add") Action = 0;
                else Action = 1;

                // Size is computed before the query string is built so that the size tag is
                // current.
                Size = UtilTool.getFileSize(LocalFilePath);
                querystring = CreateUploadStr();
                // UpdateInfo is cleared only after it has been written into the query, so the
                // server receives the old value.
                UpdateInfo = "";
                FileStream = File.Open(LocalFilePath, FileMode.Open, FileAccess.Read);
                Querystring = querystring;

                this.m_CreateTimeLogTxt("上传附件的Querystring=" + Querystring);

                MsMultiPartForm mp = new MsMultiPartForm(UploadUrl, Action, System.Text.Encoding.UTF8);
                mp.AddFormField("__Click", "0");
                mp.AddFormField("querystring", querystring);
                mp.AddFormField("FileName", FileName);
                mp.AddFormField("FileUnid", Unid);

                // Fixed file-field name used on this path instead of one read from a page.
                inputfileid = "%%File.48258155000bca85.b6222136cc983a1948256e580051338a.$Body.0.10C4";
                // GRCUploadParam "a=1|b=2" adds fields a=1 and b=2. Entries without '=' are
                // skipped, and "c=x=y" sends only "x".
                if (!string.IsNullOrEmpty(this.co.GRCUploadParam))
                {
                    string[] param = this.co.GRCUploadParam.Split("|".ToCharArray());
                    string[] paraArray = null;
                    foreach (string pa in param)
                    {
                        paraArray = pa.Split("=".ToCharArray());
                        if (paraArray.Length > 1) mp.AddFormField(paraArray[0], paraArray[1]);
                    }
                }
                string UploadFileName = FileName;
                mp.AddStreamFile(inputfileid, UploadFileName, FileStream);

                mp.StartUpload(this);
            }
            catch (Exception ex)
            {
                this.m_CreateTimeLogTxt("上传页面error=" + ex.Message + ex.InnerException + ex.Source);
            }
        }


        // 上传文件
        public void UpdateFile()
        {
            // Update path: the file is opened with File.Open's default read/write access, so a
            // read-only or locked file fails here. The catch then closes any stream and logs.
            try
            {

                Action = 1;
                this.m_CreateTimeLogTxt("LocalFilePath=" + LocalFilePath);
                FileStream = File.Open(LocalFilePath, FileMode.Open);
                this.m_CreateTimeLogTxt("LocalFilePath=" + FileStream.Length.ToString());
                // Size comes from the opened stream's length, cast to int.
                Size = (int)FileStream.Length;

                querystring = CreateUploadStr();
                UpdateInfo = "";
                // Relies on co having been set by an earlier call.
                WebReader wr = new WebReader(ReadUrl, co);
                wr.OnReadComplete += wr_OnReadComplete;
                wr.ReadPage(Cookie);
            }
            catch (Exception ex)
            {
                //文件被占用等打开失败时释放文件并记录，附件仍未上传
                Uploading = false;
                if (FileStream != null) FileStream.Close();
                this.m_CreateTimeLogTxt("上传附件error=" + ex.Message);
            }
        }



        // 锁定/解锁 文件,冲突时返回本地标识
        public void LockOrUnlockOneFile(bool dolock)
        {
            // Locking keeps the current LockUser; unlocking sets it to "0" and sends the unlock
            // action. Locked changes locally before the server answers.
            Action = 3;
            string actionstr = gc_STRFILEACTION_LOCK;
            Locked = dolock;
            if (!dolock)
            {
                actionstr = gc_STRFILEACTION_UNLOCK;
                LockUser = "0";
            }

            StringBuilder SBString = new StringBuilder();
            SBString.Append(MainDocUnid);
            SBString.Append("<" + gc_STRFILEINFOTAG_ACTION + ">" + actionstr + "</" + gc_STRFILEINFOTAG_ACTION + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_UNID + ">" + Unid + "</" + gc_STRFILEINFOTAG_UNID + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_LOCKUSER + ">" + LockUser + "</" + gc_STRFILEINFOTAG_LOCKUSER + ">");
            querystring = SBString.ToString();
            WebReader wr = new WebReader(ReadUrl, co);
            wr.OnReadComplete += wr_OnReadComplete;
            wr.ReadPage(Cookie);
        }

        // 删除文件
        public void Delete(ControlObject co)
        {
            // Sends the delete action through the same read-then-post path as the other
            // operations.
            Action = 2;
            this.co = co;
            StringBuilder SBString = new StringBuilder();
            SBString.Append(MainDocUnid);
            SBString.Append("<" + gc_STRFILEINFOTAG_ACTION + ">" + gc_STRFILEACTION_DEL + "</" + gc_STRFILEINFOTAG_ACTION + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_UNID + ">" + Unid + "</" + gc_STRFILEINFOTAG_UNID + ">");
            SBString.Append("<" + gc_STRFILEINFOTAG_NAME + ">" + FileName + "</" + gc_STRFILEINFOTAG_NAME + ">");
            querystring = SBString.ToString();
            WebReader wr = new WebReader(ReadUrl, this.co);
            wr.OnReadComplete += wr_OnReadComplete;
            wr.ReadPage(Cookie);
        }

        // 读取上传时返回的字符串
        private void wr_OnReadComplete(object sender, EventArgs e)
        {
            // Shared completion for every ReadUrl read. It finds the first type="file" and the
            // next name="..." after it, so '<input type="file" name="F1">' yields "F1". It then
            // posts querystring, fixed fields, the GRC parameters and FileStream to UploadUrl
            // using co.encode. The file part is named Unid+Type, for example "A1.doc", not the
            // display name.
            try
            {
                WebReader wr = (WebReader)sender;
                String str = wr.Content;
                String startTag = "type=\"file\"";
                String filenameStart = "name=\"";
                if (!string.IsNullOrEmpty(str))
                {

                    int start = str.IndexOf(startTag);
                    int nameStart = str.IndexOf(filenameStart, start);
                    int idStart = nameStart + filenameStart.Length;
                    int idEnd = str.IndexOf("\"", idStart);
                    inputfileid = str.Substring(idStart, idEnd - idStart);

                    MsMultiPartForm mp = new MsMultiPartForm(UploadUrl, Action, co.encode);
                    mp.AddFormField("querystring", querystring);
                    mp.AddFormField("__Click", "0");

                    mp.AddFormField("created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                    mp.AddFormField("FileName", FileName);
                    mp.AddFormField("FileUnid", Unid);
                    mp.AddFormField("MainDocUnid", MainDocUnid);

                    mp.AddFormField("SaveOptions", "1");
                    mp.AddFormField("fldFilterTag", "0");
                    mp.AddFormField("Author", "*");


                    if (!string.IsNullOrEmpty(co.GRCUploadParam))
                    {
                        string[] param = co.GRCUploadParam.Split("|".ToCharArray());
                        string[] paraArray = null;
                        foreach (string pa in param)
                        {
                            paraArray = pa.Split("=".ToCharArray());
                            if (paraArray.Length > 1) mp.AddFormField(paraArray[0], paraArray[1]);
                        }
                    }
                    string UploadFileName = Unid + Type;
                    mp.AddStreamFile(inputfileid, UploadFileName, FileStream);

                    mp.StartUpload(this);
                }
                else
                {
                    // Empty content is treated as an expired session: the stream is closed, a
                    // modal message box is shown and the event is logged.
                    Uploading = false;
                    if (FileStream != null) FileStream.Close();
                    closeuploadProcess();
                    this.m_CreateTimeLogTxt("可能由于会话过期,附件提交失败,请重新页面登录提交！");

                }
            }
            catch (Exception ex)
            {
                // Any parse or post error is handled the same way as empty content.
                Uploading = false;
                if (FileStream != null) FileStream.Close();
                closeuploadProcess();
                this.m_CreateTimeLogTxt("可能由于会话过期,附件提交失败,请重新页面登录提交！ex" + ex.ToString());

            }
        }

        /// <summary>
        /// Returns the handle of whichever window is in the foreground, which may belong to another
        /// application.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Wraps a raw handle so it can be passed as the owner of a WinForms dialog.
        /// </summary>
        public class WindowWrapper : System.Windows.Forms.IWin32Window
        {
            public WindowWrapper(IntPtr handle)
            {
                _hwnd = handle;
            }

            public IntPtr Handle
            {
                get { return _hwnd; }
            }

            private IntPtr _hwnd;
        }

        public static System.Windows.Forms.IWin32Window GetWindowHandle()
        {
            return new WindowWrapper(GetForegroundWindow());
        }
        /// <summary>
        /// Shows a modal box owned by the foreground window, blocking the calling thread until it
        /// is dismissed.
        /// </summary>
        public void closeuploadProcess()
        {
            System.Windows.Forms.MessageBox.Show(GetWindowHandle(), "可能由于会话过期,附件提交失败,请重新页面登录提交!");
        }

        //写函数执行时的时间
        public void m_CreateTimeLogTxt(string strTimeDescription)
        {
            // Appends one line to <log dir>/yyyyMM/dd.txt, creating the folders as needed, so a
            // call on day 7 writes to "07.txt". All IO errors are swallowed, so logging never
            // throws to callers.
            string strLogFileName; //时间记录文件名
            DateTime dtmNow = DateTime.Now;
            try
            {
                strLogFileName = "C:\\temp\\TimeLog";
                if (!Directory.Exists(strLogFileName))
                {
                    Directory.CreateDirectory(strLogFileName);
                }
                strLogFileName = strLogFileName + @"\" + dtmNow.ToString("yyyyMM");
                if (!Directory.Exists(strLogFileName))
                {
                    Directory.CreateDirectory(strLogFileName);
                }
                strLogFileName = strLogFileName + @"\" + dtmNow.ToString("dd") + ".txt";
                StreamWriter objStreamWriter = new StreamWriter(strLogFileName, true);
                objStreamWriter.WriteLine(@"时间: " + dtmNow.ToString("HH:mm:ss.ffffzzz") + @"  操作为: " + strTimeDescription);
                objStreamWriter.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Element names used to build the query strings. Changing one changes every query that
        /// uses it.
        /// </summary>
        public static string gc_STRFILEINFOTAG_UNID = "file_unid";
        public static string gc_STRFILEINFOTAG_OLDUNID = "file_oldunid";
        public static string gc_STRFILEINFOTAG_DOCID = "doc_unid";
        public static string gc_STRFILEINFOTAG_NAME = "file_name";
        public static string gc_STRFILEINFOTAG_SIZE = "file_size";
        public static string gc_STRFILEINFOTAG_COMPLETED = "completed";
        public static string gc_STRFILEINFOTAG_DOADD = "doAdd";
        public static string gc_STRFILEINFOTAG_CREATE = "file_create";
        public static string gc_STRFILEINFOTAG_UPDATE = "file_update";
        public static string gc_STRFILEINFOTAG_LOCALCREATE = "localfile_create";
        public static string gc_STRFILEINFOTAG_LOCALUPDATE = "localfile_update";
        public static string gc_STRFILEINFOTAG_ACTION = "file_action";
        public static string gc_STRFILEINFOTAG_UPDACTION = "upd_action";
        public static string gc_STRFILEACTION_RENAME = "rename_file";
        public static string gc_STRFILEACTION_RECATNUM = "recatnum_file";
        public static string gc_STRFILEACTION_FILETYPE = "filetype";
        public static string gc_STRFILEACTION_ATTRIBUTES = "attributes_file";
        public static string gc_STRFILEACTION_FILESERVERURL = "FileServerUrl";
        public static string gc_STRFILEINFOTAG_USERNAME = "user_name";
        public static string gc_STRFILEINFOTAG_CONTINUE = "con_tinue";
        public static string gc_STRFILEINFOTAG_EDITMODEL = "file_editmodel";
        public static string gc_STRFILEACTION_DEL = "delete_file";
        public static string gc_STRFILEACTION_DELALLFILE = "delete_all";
        public static string gc_STRFILEACTION_UPDINFO = "upd_info";
        public static string gc_STRFILEACTION_NEWONEFILE = "newonefile";
        public static string gc_STRFILEACTION_LOCK = "lock_file";
        public static string gc_STRFILEACTION_UNLOCK = "unlock_file";
        public static string gc_STRFILEINFOTAG_LOCKUSER = "file_lockuser";
        public static string gc_STRFILEINFOTAG_CREATEINFO = "CreateInfo";
        public static string gc_STRFILEINFOTAG_UPDATEINFO = "UpdateInfo";
        public static string gc_STRFILEINFOTAG_CATNUM = "CatNum";
        public static string gc_STRFILEINFOTAG_EXT = "Ext";
        public static string gc_STRFILEINFOTAG_CUSATTRI = "CusAttributes";
        public static string gc_STRFILEINFOTAG_NEEDUPDATE = "NeedUpdate";
        public static string gc_STRFILEINFOTAG_ISGAIZHANG = "IsGaizhang";
        public static string gc_STRFILEINFOTAG_TAODAINFO = "TaodaInfo";

    }

}
