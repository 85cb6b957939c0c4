/*
 * Builds a multipart/form-data POST from collected text fields and at most one file stream, sends
 * it, and stores the server reply on an IndiFileInfo. Callers add fields with AddFormField and
 * optionally a file with AddStreamFile, then call StartUpload. The whole body is buffered in a
 * MemoryStream first, so ContentLength is known before the request stream is opened. The outcome
 * is reported through flags on the passed file and through IndiDocXServer log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SelreTo
{
    //以multipart/form-data方式提交表单和附件
    public class MsMultiPartForm
    {
        private readonly string url;
        private readonly int action;
        private readonly Encoding encoding;
        /// <summary>
        /// Built from the creation time's ticks in hex; it delimits every part, so it must not
        /// occur inside a field value or the file bytes.
        /// </summary>
        private readonly string boundary = "----SelreTo" + DateTime.Now.Ticks.ToString("x");
        private readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        private string fileField;
        private string fileName;
        private Stream fileStream;

        public MsMultiPartForm(string url, int action, Encoding encoding)
        {
            this.url = url;
            this.action = action;
            // A null encoding falls back to Encoding.Default, and the same encoding both writes
            // the body text and decodes the reply.
            this.encoding = encoding ?? Encoding.Default;
        }

        public void AddFormField(string name, string value)
        {
            fields.Add(new KeyValuePair<string, string>(name, value));
        }

        //stream为空时只提交表单(删除、重命名)
        public void AddStreamFile(string name, string fileName, Stream stream)
        {
            // Only one file part is held: a second call replaces the name, file name and stream
            // set by the first.
            fileField = name;
            this.fileName = fileName;
            fileStream = stream;
        }

        public void StartUpload(IndiFileInfo file)
        {
            try
            {
                MemoryStream body = new MemoryStream();
                foreach (KeyValuePair<string, string> field in fields)
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
                // A null or unreadable stream skips the file part, leaving only the text fields in
                // the body.
                if (fileStream != null && fileStream.CanRead)
                {
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    // Rewinding sends the whole stream even if it was read before; a non-seekable
                    // stream throws here and the catch path runs.
                    fileStream.Position = 0;
                    fileStream.CopyTo(body);
                    Write(body, "\r\n");
                }
                // The closing delimiter ends with two extra dashes and is written even when no
                // parts precede it.
                Write(body, "--" + boundary + "--\r\n");

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                if (!string.IsNullOrEmpty(file.Cookie))
                    request.Headers[HttpRequestHeader.Cookie] = file.Cookie;
                request.ContentLength = body.Length;
                using (Stream rs = request.GetRequestStream())
                    body.WriteTo(rs);
                // GetResponse throws on error status codes, which sends control to the catch block
                // with responsestring unchanged.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
                    file.responsestring = reader.ReadToEnd();

                // Completed and NeedUpdate are set only here; the failure path clears Uploading
                // alone.
                file.Uploading = false;
                file.Completed = 1;
                file.NeedUpdate = false;
                if (fileStream != null) fileStream.Close();
                IndiDocXServer.m_CreateTimeLogTxt("附件提交完成 action=" + action + " " + file.FileName, true);
                file.ReadFileDocUnid();
            }
            catch (Exception ex)
            {
                file.Uploading = false;
                if (fileStream != null) fileStream.Close();
                IndiDocXServer.m_CreateDebugLogTxt("附件提交失败=" + ex.Message, true);
            }
        }

        /// <summary>
        /// Text parts use the form's encoding, so non-ASCII field values and file names go out in
        /// those bytes.
        /// </summary>
        private void Write(Stream s, string text)
        {
            byte[] bytes = encoding.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
        }
    }
}
