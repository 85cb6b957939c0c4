// 替身: stands in for the NetCoreServer package (not served here): the request line of a GET request.
using System.IO;
using System.Text;

namespace NetCoreServer
{
    public class HttpRequest
    {
        public string Method { get; private set; }
        public string Url { get; private set; }

        // 读取请求头直到空行
        internal static HttpRequest Read(Stream stream)
        {
            var head = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                head.Append((char)b);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                    break;
                if (head.Length > 65536)
                    return null;
            }
            // Keeps only the request line's method and URL, unlike NetCoreServer, which also
            // parses headers and body.
            string[] first = head.ToString().Split(new[] { "\r\n" }, System.StringSplitOptions.None)[0].Split(' ');
            if (first.Length < 2)
                return null;
            return new HttpRequest { Method = first[0], Url = first[1] };
        }
    }
}
