// 替身: stands in for the NetCoreServer package (not served here): accepts connections on an
// address and port, one thread a connection, and hands each to a new session.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetCoreServer
{
    public class HttpServer
    {
        private TcpListener listener;

        public IPAddress Address { get; }
        public int Port { get; }

        public HttpServer(IPAddress address, int port)
        {
            Address = address;
            Port = port;
        }

        protected virtual HttpSession CreateSession()
        {
            return new HttpSession();
        }

        protected virtual Stream OpenStream(TcpClient client)
        {
            return client.GetStream();
        }

        public bool Start()
        {
            listener = new TcpListener(Address, Port);
            listener.Start();
            var accept = new Thread(AcceptLoop) { IsBackground = true };
            accept.Start();
            return true;
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                // Each connection gets its own background thread here, unlike NetCoreServer, which
                // serves sessions with asynchronous socket I/O.
                var worker = new Thread(() =>
                {
                    try
                    {
                        CreateSession().Run(client, OpenStream(client));
                    }
                    catch (Exception)
                    {
                        client.Close();
                    }
                }) { IsBackground = true };
                worker.Start();
            }
        }
    }
}
