// 替身: stands in for the NetCoreServer package (not served here). Only the members SelreTo calls:
// a session holds one accepted connection, hands its GET request to OnReceivedRequest and
// writes the first reply that is sent back, then closes the connection.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace NetCoreServer
{
    public class HttpSession
    {
        private readonly object sendLock = new object();
        private Stream stream;
        private TcpClient client;
        private bool sent;

        public HttpResponse Response { get; } = new HttpResponse();

        internal void Run(TcpClient tcpClient, Stream connectionStream)
        {
            client = tcpClient;
            stream = connectionStream;
            HttpRequest request = HttpRequest.Read(stream);
            if (request == null)
            {
                Close();
                return;
            }
            OnReceivedRequest(request);
        }

        protected virtual void OnReceivedRequest(HttpRequest request)
        {
        }

        public bool SendResponseAsync(HttpResponse response)
        {
            lock (sendLock)
            {
                if (sent || stream == null)
                    return false;
                sent = true;
                try
                {
                    byte[] body = Encoding.UTF8.GetBytes(response.Body ?? "");
                    // Every reply goes out as 200 with a fixed JavaScript content type, and the
                    // connection then closes, unlike NetCoreServer, which sends the status and
                    // headers the response was built with and keeps the session open.
                    string head = "HTTP/1.1 200 OK\r\nContent-Type: application/javascript; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                    byte[] headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    Close();
                }
            }
        }

        private void Close()
        {
            try { stream?.Dispose(); } catch (Exception) { }
            try { client?.Close(); } catch (Exception) { }
        }
    }
}
