using System;
using System.Net.Sockets;
using System.Text;

namespace SelreTo
{
    //FTP同步方式使用的套接字客户端
    public class SocketClient : IDisposable
    {
        private readonly string host;
        private readonly int port;
        private TcpClient client;
        private NetworkStream stream;
        private readonly byte[] buffer = new byte[2048];

        public SocketClient(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public bool isConnected
        {
            get { return client != null && client.Connected; }
        }

        public void Connect()
        {
            client = new TcpClient();
            client.Connect(host, port);
            stream = client.GetStream();
        }

        public void Disconnect()
        {
            if (client != null)
            {
                client.Close();
                client = null;
                stream = null;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        //读取文本，iBytes为读取的字节数
        public string ReceiveMsg(out int iBytes)
        {
            iBytes = stream.Read(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer, 0, iBytes);
        }

        public byte[] ReadBytes(out int iBytes)
        {
            byte[] data = new byte[buffer.Length];
            iBytes = stream.Read(data, 0, data.Length);
            return data;
        }

        public void SendBytes(byte[] buf, int offset, int count)
        {
            stream.Write(buf, offset, count);
        }

        public void SendMessage(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            stream.Write(data, 0, data.Length);
        }
    }
}
