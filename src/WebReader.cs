/*
 * Fetches a page with a synchronous GET, optionally sending a cookie, decodes the body into
 * Content and then raises OnReadComplete. Handlers run on the caller's thread after either a
 * successful read or a failure.
 */
using System;
using System.IO;
using System.Net;

namespace SelreTo
{
    //读取网页内容，完成后触发OnReadComplete(失败时Content为空)
    public class WebReader
    {
        private readonly string url;
        private readonly ControlObject co;

        public string Content { get; private set; }

        public event EventHandler OnReadComplete;

        public WebReader(string url, ControlObject co)
        {
            this.url = url;
            this.co = co;
        }

        public void ReadPage(string cookie)
        {
            // Cleared first so a failed read on a reused reader does not keep the previous page.
            Content = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                if (!string.IsNullOrEmpty(cookie))
                    request.Headers[HttpRequestHeader.Cookie] = cookie;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), co.encode ?? System.Text.Encoding.Default))
                {
                    Content = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // Errors, including error status codes that make GetResponse throw, are logged and
                // not rethrown.
                IndiDocXServer.m_CreateDebugLogTxt("读取页面失败=" + url + " " + ex.Message, true);
            }
            // The event arguments are null, so handlers must not rely on e.
            if (OnReadComplete != null)
                OnReadComplete(this, null);
        }
    }
}
