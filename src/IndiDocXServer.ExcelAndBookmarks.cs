/*
 * Reads Word bookmark text into a shared string, replies to an HTTP or SSL client with the tracked
 * file name and catalog number, and starts, opens and quits Excel through late-bound COM.
 * getBookMarkValues writes activeco.ModifyFields. actionFileProcess builds its reply from
 * IsCallbackName and a JSON payload. CreateExcelObject, OpenExcelDocument and QuitExcel are meant
 * to be used in that order, and open failures already quit the Excel instance.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using iTextSharp.text.pdf;
namespace SelreTo
{
    public partial class IndiDocXServer : Form
    {
        public static void getBookMarkValues(dynamic doc)
        {
            // Word's Bookmarks collection is 1-based, so the loop runs from 1 to Count inclusive.
            int cnt = doc.Bookmarks.Count;
            // Clears the shared field before appending "name=text|" pairs. For example, bookmarks
            // A holding "x" and B holding "y" give "A=x|B=y|". Bookmarks with empty text and the
            // one excluded name add nothing.
            activeco.ModifyFields = string.Empty;
            string fullbookmarkname = "";
            for (int index = 1; index <= cnt; index++)
            {

                fullbookmarkname = doc.Bookmarks[index].Name;
                if (!string.IsNullOrEmpty(fullbookmarkname) && fullbookmarkname != "正文部分")
                {
                    string Text = doc.Bookmarks[index].Range.Text;
                    if (!string.IsNullOrEmpty(Text))
                    {
                        activeco.ModifyFields += fullbookmarkname + "=" + Text + "|";
                    }
                }
            }
        }



        public static void actionFileProcess(string TrackFileName, string catnum, ControlObject co)
        {

            // Joins the file name and catnum with '|'. When both are empty, an empty value is used
            // instead of a lone "|".
            string notes = JsonHepler.StrinToJson(TrackFileName + "|" + catnum, "filenameandcatnum");
            if (string.IsNullOrEmpty(TrackFileName) && string.IsNullOrEmpty(catnum))
                notes = JsonHepler.StrinToJson("", "filenameandcatnum");
            // A callback name is used only if it passes IsCallbackName. Otherwise the reply is
            // just "(json)".
            string callback = IsCallbackName(co.Callback) ? co.Callback : string.Empty;
            byte[] callbackbyte = System.Text.Encoding.Default.GetBytes(callback + "(" + notes + ")");
            notes = System.Text.Encoding.Default.GetString(callbackbyte, 0, callbackbyte.Length);//返回json串
            co.isWork = false;

            // The SSL session takes precedence over the HTTP session. If neither is set, no
            // response is sent.
            if (co.sslsession != null)
                co.sslsession.SendResponseAsync(co.Response.MakeGetResponse(notes));
            else if (co.httpsession != null)
                co.httpsession.SendResponseAsync(co.Response.MakeGetResponse(notes));
        }

        /// <summary>
        /// Accepts dotted identifier paths such as "app.cb_1". It rejects empty segments ("a..b"),
        /// segments that start with a digit ("1a") and any character other than letters, digits,
        /// '_' and '$'.
        /// </summary>
        private static bool IsCallbackName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            foreach (string part in name.Split('.'))
            {
                if (part.Length == 0 || char.IsDigit(part[0]))
                    return false;
                foreach (char c in part)
                {
                    if (!char.IsLetterOrDigit(c) && c != '_' && c != '$')
                        return false;
                }
            }
            return true;
        }


        /// <summary>
        /// 创建一个Excel对象
        /// </summary>
        /// <returns></returns>
        private static dynamic CreateExcelObject(ControlObject p)
        {
            dynamic excel = null;
            try
            {
                if (excel == null)
                {

                    m_CreateTimeLogTxt("启动excel进程", true);
                    // If creation fails, a message box is shown and null is returned, so callers
                    // must check the result.
                    excel = Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application"));
                }
            }
            catch
            {
                MessageBox.Show(ForegroundWindow.Instance, "检测到当前机器Office环境已损坏！操作无法继续！请卸载后安装正版Office！");
            }

            return excel;
        }

        /// <summary>
        /// 返回打开的Excel文档
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="excel"></param>
        private static dynamic OpenExcelDocument(string filepath, dynamic excel)
        {
            dynamic document = null;
            try
            {
                document = excel.Workbooks.Open(filepath);///////打开

            }
            catch (Exception Ex)
            {
                if (document != null)
                {
                    document.close();
                }
                // On failure the Excel instance is quit and null is returned, so the caller must
                // not reuse that instance.
                QuitExcel(excel);
                if (Ex.InnerException != null)
                {
                    // The inner exception's message is shown when one exists, otherwise the outer
                    // message.
                    MessageBox.Show(ForegroundWindow.Instance, Ex.InnerException.Message);
                }
                else
                    MessageBox.Show(ForegroundWindow.Instance, Ex.Message);

                return null;
            }
            return document;
        }

        /// <summary>
        /// 退出Excel
        /// </summary>
        /// <param name="excel"></param>
        public static void QuitExcel(dynamic excel)
        {
            // Any error raised while quitting is swallowed, so cleanup never throws to the caller.
            try
            {
                excel.Quit(0);
            }
            catch (Exception)
            {
            }
        }
    }
}
