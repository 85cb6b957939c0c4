// 替身: stands in for the Lotus Domino server that SelreTo's pages belong to (not to be had here).
// It serves, on a loopback port, exactly the calls SelreTo makes, and keeps its attachments in a folder:
//   GET  /{db}/{form}?open                          the upload form with one file input
//   POST /{db}/{form}?OpenForm&Seq=1                multipart: querystring, FileName, FileUnid, file part;
//                                                   <file_action> newonefile, (none: replace), delete_file,
//                                                   rename_file, recatnum_file, lock_file/unlock_file, attributes_file
//   GET  /{db}/agtFindDocUnid?openagent&maindocunid=M&fileunid=U   <mydiv>DOCUNID</mydiv><updateinfo>..</updateinfo>
//   GET  /{db}/0/{DocUnid}/$file/{name}             the attachment's bytes
//   GET  any other path                             a plain file under the folder (templates, pictures, fileurl)
// An attachment is the folder docs/{DocUnid}/ with "file" (content) and "querystring.txt".
// Usage: mono DominoServer.exe PORT FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DominoServer
{
    public class DominoServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly object storeLock = new object();

        public DominoServer(int port, string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(Path.Combine(folder, "docs"));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            var server = new DominoServer(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("Domino stand-in on 127.0.0.1:" + args[0] + ", attachments in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public string DocFolder(string docUnid)
        {
            return Path.Combine(folder, "docs", docUnid);
        }

        // 新建一个附件文档，返回DocUnid
        public string AddDocument(string querystring, byte[] content)
        {
            string docUnid = Guid.NewGuid().ToString("N").ToUpper();
            Directory.CreateDirectory(DocFolder(docUnid));
            File.WriteAllText(Path.Combine(DocFolder(docUnid), "querystring.txt"), querystring, Encoding.UTF8);
            File.WriteAllBytes(Path.Combine(DocFolder(docUnid), "file"), content ?? new byte[0]);
            return docUnid;
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                string query = context.Request.Url.Query.TrimStart('?');
                byte[] reply;
                if (context.Request.HttpMethod == "POST")
                    reply = Encoding.UTF8.GetBytes(Post(context.Request));
                else if (query.StartsWith("open", StringComparison.OrdinalIgnoreCase) && !query.StartsWith("openagent", StringComparison.OrdinalIgnoreCase))
                    reply = Encoding.UTF8.GetBytes("<html><body><form method=\"post\" enctype=\"multipart/form-data\"><input type=\"file\" name=\"%%File.1\"></form></body></html>");
                else if (path.EndsWith("/agtFindDocUnid"))
                    reply = Encoding.UTF8.GetBytes(FindDocUnid(context.Request.QueryString["maindocunid"], context.Request.QueryString["fileunid"]));
                else
                    reply = ReadFile(path);
                if (reply == null)
                {
                    context.Response.StatusCode = 404;
                    reply = Encoding.UTF8.GetBytes("not found");
                }
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                Console.WriteLine(ex);
            }
            context.Response.Close();
        }

        private byte[] ReadFile(string path)
        {
            Match m = Regex.Match(path, @"/0/([^/]+)/\$file/");
            string file = m.Success ? Path.Combine(DocFolder(m.Groups[1].Value), "file") : Path.Combine(folder, path.TrimStart('/'));
            string full = Path.GetFullPath(file);
            if (!full.StartsWith(Path.GetFullPath(folder)) || !File.Exists(full))
                return null;
            return File.ReadAllBytes(full);
        }

        private string FindDocUnid(string mainDocUnid, string fileUnid)
        {
            string docUnid = FindDocument(mainDocUnid, fileUnid);
            string updateinfo = docUnid == null ? "" : Tag(File.ReadAllText(Path.Combine(DocFolder(docUnid), "querystring.txt")), "UpdateInfo");
            return "<html><body><mydiv>" + docUnid + "</mydiv><updateinfo>" + updateinfo + "</updateinfo></body></html>";
        }

        private string FindDocument(string mainDocUnid, string fileUnid)
        {
            foreach (string dir in Directory.GetDirectories(Path.Combine(folder, "docs")))
            {
                string qs = File.ReadAllText(Path.Combine(dir, "querystring.txt"));
                if (qs.StartsWith(mainDocUnid ?? "") && (Tag(qs, "file_unid") == fileUnid || Path.GetFileName(dir) == fileUnid))
                    return Path.GetFileName(dir);
            }
            return null;
        }

        private string Post(HttpListenerRequest request)
        {
            Dictionary<string, string> fields;
            byte[] content;
            ParseMultipart(request, out fields, out content);
            string qs = fields.ContainsKey("querystring") ? fields["querystring"] : "";
            string mainDocUnid = qs.Length >= 32 ? qs.Substring(0, 32) : qs;
            string action = Tag(qs, "file_action");
            lock (storeLock)
            {
                if (action == "newonefile")
                {
                    AddDocument(qs, content);
                    return "<html><body>ok</body></html>";
                }
                string docUnid = FindDocument(mainDocUnid, Tag(qs, "file_unid"));
                if (docUnid == null)
                    return "<html><body>no document</body></html>";
                string qsFile = Path.Combine(DocFolder(docUnid), "querystring.txt");
                string stored = File.ReadAllText(qsFile);
                switch (action)
                {
                    case "delete_file":
                        Directory.Delete(DocFolder(docUnid), true);
                        break;
                    case "rename_file":
                        stored = SetTag(SetTag(stored, "file_name", Tag(qs, "file_name")), "UpdateInfo", Tag(qs, "UpdateInfo"));
                        break;
                    case "recatnum_file":
                        stored = SetTag(stored, "CatNum", Tag(qs, "CatNum"));
                        break;
                    case "lock_file":
                    case "unlock_file":
                        stored = SetTag(stored, "file_lockuser", Tag(qs, "file_lockuser"));
                        break;
                    case "attributes_file":
                        stored = SetTag(stored, "CusAttributes", Tag(qs, "CusAttributes"));
                        break;
                    default:
                        stored = qs;
                        if (content != null)
                            File.WriteAllBytes(Path.Combine(DocFolder(docUnid), "file"), content);
                        break;
                }
                if (action != "delete_file")
                    File.WriteAllText(qsFile, stored, Encoding.UTF8);
            }
            return "<html><body>ok</body></html>";
        }

        public static string Tag(string qs, string tag)
        {
            Match m = Regex.Match(qs, "<" + tag + ">(.*?)</" + tag + ">", RegexOptions.Singleline);
            return m.Success ? m.Groups[1].Value : "";
        }

        private static string SetTag(string qs, string tag, string value)
        {
            string element = "<" + tag + ">" + value + "</" + tag + ">";
            Regex re = new Regex("<" + tag + ">(.*?)</" + tag + ">", RegexOptions.Singleline);
            return re.IsMatch(qs) ? re.Replace(qs, element.Replace("$", "$$"), 1) : qs + element;
        }

        // 解析multipart/form-data：文本字段按UTF-8，文件部分为原始字节
        private static void ParseMultipart(HttpListenerRequest request, out Dictionary<string, string> fields, out byte[] content)
        {
            fields = new Dictionary<string, string>();
            content = null;
            byte[] body;
            using (var ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            string boundary = "--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1];
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            string text = latin1.GetString(body);
            foreach (string part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int headEnd = part.IndexOf("\r\n\r\n");
                if (headEnd < 0)
                    continue;
                string head = part.Substring(0, headEnd);
                string value = part.Substring(headEnd + 4);
                if (value.EndsWith("\r\n"))
                    value = value.Substring(0, value.Length - 2);
                string name = Regex.Match(head, "name=\"([^\"]*)\"").Groups[1].Value;
                if (head.Contains("filename="))
                    content = latin1.GetBytes(value);
                else
                    fields[name] = Encoding.UTF8.GetString(latin1.GetBytes(value));
            }
        }
    }
}
