/*
 * Implements an FTP client with two independent ways of driving the control channel. The
 * asynchronous path (UploadSingleFile, UploadSingleFileApp, DownloadSignleFile) queues FTPCommand
 * objects in m_cmdList and connects MainSocket with StartMission. Each reply is then checked in
 * receive_Completed against the current command's accepted codes before the next command is
 * dequeued. PASV opens DataSocket, and a STOR, APPE or RETR reply hands over to a chunked transfer
 * that writes progress into the FtpFile held in UploadFile. The blocking path (Connect,
 * SendCommand, ReadReply over a SocketClient) serves Dir, GetFile, PutFile and the directory
 * methods. Both paths share strReply, iReplyCode, strMsg, buffer and the progress fields, and
 * mytimer flags a failure when a connect, greeting or chunk send stalls.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SelreTo
{
    public class FTPClient
    {
        /// <summary>
        /// Terminates every command sent by SendCommand. Its two characters are also the split set
        /// used on the greeting, so each CRLF yields an empty element between '\r' and '\n'.
        /// </summary>
        const string CRLF = "\r\n";

        /// <summary>
        /// Control connection of the asynchronous path, created in StartMission and closed on QUIT,
        /// on failure, on pause or by CloseStream.
        /// </summary>
        private Socket MainSocket;
        /// <summary>
        /// Passive-mode data connection of the asynchronous path, opened by CreateDataSocketAsy
        /// after a 227 reply.
        /// </summary>
        private Socket DataSocket;

        /// <summary>
        /// Destination of the asynchronous download. It is closed when the byte count reaches the
        /// SIZE value or when the data connection ends early.
        /// </summary>
        private Stream LocalStream;

        /// <summary>
        /// Command whose reply is awaited; null means none is in flight. receive_Completed treats
        /// null together with a 220 reply as the server greeting.
        /// </summary>
        private FTPCommand m_CurrentCommand;
        /// <summary>
        /// Peek at the head of the queue, taken at the moment a command is sent.
        /// </summary>
        private FTPCommand m_NextCommand;
        /// <summary>
        /// FIFO queue: index 0 is the next command to send. ProceedNextCommand removes from the
        /// front and CancelCommand empties it, so a cleared queue stops the sequence.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<FTPCommand> m_cmdList = new System.Collections.ObjectModel.ObservableCollection<FTPCommand>();
        /// <summary>
        /// Starts as the control server's address and is overwritten with the passive data address
        /// once PASV is parsed.
        /// </summary>
        private DnsEndPoint endPoint;
        /// <summary>
        /// Filled from the SIZE reply. It serves as the download length and as the local seek
        /// offset for an APPE resume.
        /// </summary>
        private long RemoteFileSize;

        private string strRemoteHost;
        private int iRemotePort;

        public ControlObject co { get; set; }

        /// <summary>
        /// Milliseconds used both as due time and as period of mytimer, so timerCheck runs 10 s
        /// after arming unless the timer is disabled first.
        /// </summary>
        private int SocketTimeOut = 10000;
        /// <summary>
        /// Shared 2048-byte buffer for every control-channel receive in the asynchronous path. A
        /// reply longer than this arrives over several completions.
        /// </summary>
        private byte[] receivebys = new byte[2048];

        /// <summary>
        /// 100 KB buffer reused by each receive of the asynchronous download.
        /// </summary>
        private byte[] downloadbys = new byte[1024 * 100];

        private string strRemotePath;
        private string strRemoteUser;

        private string strRemotePass;

        private bool bConnected;

        //uploading params
        private FtpFile UploadFile { get; set; }
        /// <summary>
        /// Local path read by PutFileAsy or PutFileAsyAppe when the STOR or APPE reply arrives.
        /// </summary>
        private string LocalUploadFile;
        /// <summary>
        /// Remote name recorded by AddDownloadFileCommand.
        /// </summary>
        private string RemoteFileid;

        private string useLanguage = "CHS";

        /// <summary>
        /// Local file read during an asynchronous upload. iBytes holds the size of the chunk
        /// currently in flight, and uploaded holds the bytes counted as sent, including any resume
        /// offset.
        /// </summary>
        private Stream uploadStream;
        private int iBytes;
        private double uploaded;

        private void init()
        {
        }

        /// <summary>
        /// Constructor for the asynchronous transfers. file is the FtpFile whose ErrorMsg,
        /// FileState, progress and pause/delete flags this client reads and writes.
        /// </summary>
        public FTPClient(string remoteHost, string remotePath, string remoteUser, string remotePass, int remotePort, ControlObject co, FtpFile file)
        {
            strRemoteHost = remoteHost;
            strRemotePath = remotePath;
            strRemoteUser = remoteUser;
            strRemotePass = remotePass;
            iRemotePort = remotePort;

            UploadFile = file;

            bConnected = false;

            this.co = co;
        }

        /// <summary>
        /// Constructor for the blocking API. It leaves strRemotePath and UploadFile unset, and
        /// Connect skips ChDir when the path is null or empty.
        /// </summary>
        public FTPClient(string remoteHost, string remoteUser, string remotePass, ControlObject co, int remotePort)
        {
            strRemoteHost = remoteHost;
            strRemoteUser = remoteUser;
            strRemotePass = remotePass;
            iRemotePort = remotePort;

            bConnected = false;

            this.co = co;
        }

        //Start file transfer mission
        private void StartMission()
        {
            // Starts the asynchronous sequence: connect MainSocket, then let connect_Completed
            // read the greeting. m_cmdList must already hold the commands.
            try
            {
                endPoint = new DnsEndPoint(strRemoteHost, iRemotePort);
                MainSocket = new Socket(AddressFamily.InterNetwork,
                                                  SocketType.Stream,
                                                  ProtocolType.Tcp);

                SocketAsyncEventArgs args = new SocketAsyncEventArgs();
                args.UserToken = MainSocket;
                args.RemoteEndPoint = endPoint;
                args.Completed += new EventHandler<SocketAsyncEventArgs>(connect_Completed);
                // ConnectAsync returning false means it finished synchronously and Completed will
                // not fire, so the handler is queued on the thread pool instead. The same pattern
                // follows every *Async call in this class.
                if (!MainSocket.ConnectAsync(args)) ThreadPool.QueueUserWorkItem(s => connect_Completed(MainSocket, args));

                // The watchdog is created on first use and otherwise re-armed. If the connect does
                // not complete within SocketTimeOut, timerCheck marks the file failed.
                if (mytimer == null)
                {
                    TimerCallback tcb = timerCheck;
                    mytimer = new System.Threading.Timer(tcb, null, SocketTimeOut, SocketTimeOut);
                }
                else
                {
                    mytimer.Change(SocketTimeOut, SocketTimeOut);
                }
            }
            catch (Exception ex)
            {
                switch (useLanguage)
                {
                    case "zh-cn":
                        UploadFile.ErrorMsg = "Start:无法连接到服务器，请检查网络或联系管理员！";
                        break;
                    case "en":
                        UploadFile.ErrorMsg = "Start:Unable to connect to server, please check your network or contact the administrator!";
                        break;
                }

                UploadFile.ErrorMsg = "Start:无法连接到服务器，请检查网络或联系管理员！";
                // FileState -1 is the failure marker written by every error path in the
                // asynchronous code.
                UploadFile.FileState = -1;
            }
        }

        /// <summary>
        /// Runs when the control connect finishes. On success it disables the watchdog, posts a
        /// receive for the greeting into receivebys, re-arms the watchdog for that receive and sets
        /// FileState to 3. On failure it records the error and stops.
        /// </summary>
        private void connect_Completed(object sender, SocketAsyncEventArgs e)
        {
            bConnected = (e.SocketError == SocketError.Success) ? true : false;
            if (bConnected)
            {
                if (mytimer != null)
                {
                    // Change(Timeout.Infinite, 0) disables the timer without disposing it, so it
                    // can be re-armed with Change later.
                    mytimer.Change(Timeout.Infinite, 0);
                }


                SocketAsyncEventArgs receiveargs = new SocketAsyncEventArgs();

                receiveargs.SetBuffer(receivebys, 0, receivebys.Length);
                receiveargs.UserToken = MainSocket;
                receiveargs.Completed += new EventHandler<SocketAsyncEventArgs>(connectReceive_Completed);

                // The greeting goes to connectReceive_Completed, not receive_Completed. That
                // handler is what sends the first queued command.
                if (!MainSocket.ReceiveAsync(receiveargs)) ThreadPool.QueueUserWorkItem(s => connectReceive_Completed(MainSocket, receiveargs));

                if (mytimer == null)
                {
                    TimerCallback tcb = timerCheck;
                    mytimer = new System.Threading.Timer(tcb, null, SocketTimeOut, SocketTimeOut);
                }
                else
                {
                    mytimer.Change(SocketTimeOut, SocketTimeOut);
                }

                UploadFile.FileState = 3;
            }
            else
            {
                switch (useLanguage)
                {
                    case "zh-cn":
                        UploadFile.ErrorMsg = "Conn:无法连接到服务器，请检查网络或联系管理员";
                        break;
                    case "en":
                        UploadFile.ErrorMsg = "Conn:Unable to connect to server, please check your network or contact the administrator!";
                        break;
                }

                UploadFile.ErrorMsg = "Conn:无法连接到服务器，请检查网络或联系管理员！";
                UploadFile.FileState = -1;
            }
        }

        /// <summary>
        /// Handles the server greeting. A multi-line greeting uses "220-" on continuation lines and
        /// "220 " on the last one, so the fourth character of the last non-empty line decides
        /// whether to wait for more or to start sending commands.
        /// </summary>
        private void connectReceive_Completed(object sender, SocketAsyncEventArgs e)
        {
            byte[] receivebuffer = e.Buffer;

            if (mytimer != null)
            {
                mytimer.Change(Timeout.Infinite, 0);
            }
            if (e.BytesTransferred > 0)
            {
                strReply = UTF.GetString(receivebuffer, e.Offset, e.BytesTransferred);

                // Splitting on both '\r' and '\n' leaves empty elements, so the loop walks back
                // from the end to the last non-empty line. For example, "220-Hi\r\n220 Ready\r\n"
                // gives "220 Ready", and its fourth character is a space.
                string[] split = strReply.Split(CRLF.ToCharArray());
                int i = 0;
                string substr = null;
                for (i = split.Length - 1; i >= 0; i--)
                {
                    if (!string.IsNullOrEmpty(split[i]))
                    {
                        substr = split[i];
                        break;
                    }
                }
                // The code is taken from the start of the whole chunk, while the dash test uses
                // its last line. The last line needs at least four characters.
                string dashchar = substr.Substring(3, 1);
                if (!string.IsNullOrEmpty(strReply)) iReplyCode = Convert.ToInt32(strReply.Substring(0, 3));
                // A reply code other than 220 ends processing here: nothing is sent and no state
                // changes.
                if (iReplyCode == 220)
                {
                    if (dashchar.Equals("-"))
                    {
                        //如果收到是多行数据则再次监听
                        if (!MainSocket.ReceiveAsync(e)) ThreadPool.QueueUserWorkItem(s => connectReceive_Completed(MainSocket, e));
                    }
                    else
                        ProceedNextCommand();
                }
            }
            else
            {
                // Zero bytes means the server closed the control connection before greeting.
                UploadFile.FileState = -1;

                switch (useLanguage)
                {
                    case "zh-cn":
                        UploadFile.ErrorMsg = "服务器初始连接失败！";
                        break;
                    case "en":
                        UploadFile.ErrorMsg = "Server initial connection failed!";
                        break;
                }

                UploadFile.ErrorMsg = "服务器初始连接失败！";
            }
        }

        /// <summary>
        /// Sends one command on the control connection. The reply is not read here: send_Completed
        /// posts the receive, and receive_Completed judges the reply against Command.Response.
        /// </summary>
        private void ProceedCommand(FTPCommand Command)
        {
            // Set before sending so the reply handler compares against this command's accepted
            // codes.
            m_CurrentCommand = Command;
            //取第一个元素
            if (m_cmdList.Count > 0)
                m_NextCommand = m_cmdList[0];
            else
                m_NextCommand = null;
            SocketAsyncEventArgs args = new SocketAsyncEventArgs();
            byte[] line = Command.GetCommandLine();

            args.SetBuffer(line, 0, line.Length);
            args.UserToken = MainSocket;
            args.RemoteEndPoint = endPoint;
            args.Completed += new EventHandler<SocketAsyncEventArgs>(send_Completed);

            // Each send gets its own SocketAsyncEventArgs, so no handler accumulates across
            // commands.
            if (!MainSocket.SendAsync(args)) ThreadPool.QueueUserWorkItem(s => send_Completed(MainSocket, args));
        }

        Encoding UTF = Encoding.UTF8;
        /// <summary>
        /// After a command is sent, posts one receive for its reply into the shared receivebys and
        /// hands the completion to receive_Completed.
        /// </summary>
        private void send_Completed(object sender, SocketAsyncEventArgs e)
        {
            try
            {
                SocketAsyncEventArgs receiveargs = new SocketAsyncEventArgs();
                receiveargs.SetBuffer(receivebys, 0, receivebys.Length);
                receiveargs.UserToken = MainSocket;
                receiveargs.Completed += new EventHandler<SocketAsyncEventArgs>(receive_Completed);

                if (!MainSocket.ReceiveAsync(receiveargs)) ThreadPool.QueueUserWorkItem(s => receive_Completed(MainSocket, receiveargs));
            }
            catch (Exception ex)
            {
                //无法接收回复时任务失败
                UploadFile.ErrorMsg = ex.Message;
                UploadFile.FileState = -1;
            }
        }

        /// <summary>
        /// Returns true when iReplyCode is one of the current command's accepted codes. For
        /// example, USER accepts {220, 230, 331}, so a 331 reply passes.
        /// </summary>
        private bool checkReponseCode()
        {
            bool bret = false;
            foreach (int iCode in m_CurrentCommand.Response)
            {
                if (iCode == iReplyCode)
                {
                    bret = true;
                    break;
                }
            }
            return bret;
        }

        /// <summary>
        /// Central dispatcher of the asynchronous path. It parses the three-digit code of each
        /// reply and then either starts a data action (PASV, STOR, APPE, RETR), closes on QUIT, or
        /// moves to the next queued command. Unexpected codes clear the queue and fail the file.
        /// </summary>
        private void receive_Completed(object sender, SocketAsyncEventArgs e)
        {
            try
            {

                byte[] receivebys = e.Buffer;

                strReply = UTF.GetString(receivebys, e.Offset, e.BytesTransferred);

                // A receive of zero bytes yields an empty string and throws. The catch then closes
                // both sockets and marks the file failed.
                if (!string.IsNullOrEmpty(strReply))
                    iReplyCode = int.Parse(strReply.Substring(0, 3));
                else
                    throw new Exception("服务器连接失败！");

                //If the instance of the class currentCommand is null 
                //i.e no command has been passed then we are going to the next first block of the step up. 
                if (m_CurrentCommand == null && iReplyCode == 220)
                {
                    ProceedNextCommand();
                    return;
                }
                if (checkReponseCode())
                {
                    // A 227 reply carries the passive address. The next command is sent only
                    // later, from datasocket_Completed, once the data connection exists.
                    if (m_CurrentCommand.Command == "PASV")
                    {
                        CreateDataSocketAsy();
                    }
                    else
                    {
                        if (m_CurrentCommand.Command == "STOR")
                        {
                            // The file streams over DataSocket from here. Returning without
                            // ProceedNextCommand keeps the remaining queue unsent from this
                            // handler.
                            PutFileAsy(LocalUploadFile);
                            return;
                        }
                        else
                        {
                            if (m_CurrentCommand.Command == "APPE")
                            {
                                PutFileAsyAppe(LocalUploadFile);
                                return;
                            }
                            else
                            {
                                if (m_CurrentCommand.Command == "RETR")
                                {
                                    // The download length comes from the earlier SIZE reply, so
                                    // SIZE must precede RETR in the queue.
                                    GetFileAsy();
                                    return;
                                }
                                else
                                {
                                    if (m_CurrentCommand.Command == "QUIT")
                                    {
                                        // A 221 reply to QUIT ends the session; the control socket
                                        // is closed and no further command is sent.
                                        MainSocket.Close();
                                        return;
                                    }
                                }

                            }

                        }

                        //get size of file at download
                        if (m_CurrentCommand.Command == "SIZE")
                        {
                            // For example, "213 1048576\r\n" gives 1048576. The trailing CRLF is
                            // allowed as whitespace by the integer parse.
                            RemoteFileSize = Convert.ToInt64(strReply.Substring(4));
                        }

                        ProceedNextCommand();
                    }
                }
                else//If unexpected value has been returned, raise exception 
                {
                    // A command whose accepted list starts with 0 tolerates any reply, and the
                    // queue simply continues.
                    if (m_CurrentCommand.Response[0] != 0)
                    {
                        // 530 to PASS is a rejected login. The queue is cleared before throwing so
                        // nothing further is sent.
                        if (m_CurrentCommand.Command == "PASS" && iReplyCode == 530)
                        {
                            CancelCommand();
                            throw new Exception("登陆密码错误，请联系管理员！");
                        }

                        if (m_CurrentCommand.Command == "TYPE " && iReplyCode == 230)
                        {
                            ProceedNextCommand();
                            return;
                        }

                        // The thrown message carries the command and the code received. The catch
                        // below copies it into ErrorMsg.
                        string strMsg = m_CurrentCommand.Command + " " + m_CurrentCommand.Response.ToString() + " " + iReplyCode.ToString();
                        CancelCommand();
                        throw new Exception("连接出错：" + strMsg);
                    }

                    ProceedNextCommand();
                }
            }
            catch (Exception ex)
            {
                // Every exception in dispatching ends the transfer: the queue is emptied, both
                // sockets are closed and FileState becomes -1.
                CancelCommand();
                if (MainSocket != null)
                {
                    MainSocket.Close();
                }
                if (DataSocket != null)
                {
                    DataSocket.Close();
                }

                UploadFile.ErrorMsg = ex.Message;
                UploadFile.FileState = -1;
            }
        }

        /// <summary>
        /// Empties the queue and forgets the current command, which stops the chain because
        /// ProceedNextCommand then finds nothing to send.
        /// </summary>
        private void CancelCommand()
        {
            m_cmdList.Clear();
            m_CurrentCommand = null;
        }

        /// <summary>
        /// Dequeues the head of m_cmdList and sends it. With an empty queue it only clears
        /// m_CurrentCommand, which ends the sequence.
        /// </summary>
        public void ProceedNextCommand()
        {
            if (m_cmdList.Count > 0)
            {
                FTPCommand Command = m_cmdList[0];
                //取出第一个元素并且删除
                m_cmdList.RemoveAt(0);
                ProceedCommand(Command);
            }
            else
                m_CurrentCommand = null;
        }

        /// <summary>
        /// Queues login, TYPE I, PASV, STOR and QUIT, then connects. Only the file-name part of
        /// fileId names the remote file, so "a/b/c.txt" is stored as "c.txt".
        /// </summary>
        public void UploadSingleFile(string strFileName, string fileId)
        {
            AddUploadFileCommand(strFileName, System.IO.Path.GetFileName(fileId));
            StartMission();
        }

        /// <summary>
        /// Resumes an upload with APPE. Sockets of an earlier client parked in Old_fc by timerCheck
        /// are closed first, and any exception from that is ignored.
        /// </summary>
        public void UploadSingleFileApp(string strFileName, string fileId)
        {
            if (UploadFile.Old_fc != null)
            {
                try
                {
                    UploadFile.Old_fc.DataSocket.Close();
                    UploadFile.Old_fc.DataSocket.Dispose();
                    UploadFile.Old_fc.MainSocket.Close();
                    UploadFile.Old_fc.MainSocket.Dispose();
                }
                catch
                {

                }
            }

            // The queued SIZE gives the bytes already on the server. PutFileAsyAppe seeks the
            // local file to that offset.
            AddUploadFileCommandAppe(strFileName, System.IO.Path.GetFileName(fileId));
            StartMission();
        }

        public void DownloadSignleFile(string strRemoteFileName, Stream output)
        {
            // The caller's stream receives the data and is closed by this client when the download
            // ends.
            LocalStream = output;

            AddDownloadFileCommand(System.IO.Path.GetFileName(strRemoteFileName));
            StartMission();
        }

        /// <summary>
        /// Queues login and an optional CWD. USER accepts 230, so a server that needs no password
        /// still receives PASS, and PASS accepts 220 and 331 as well as 230 and 202. CWD is left
        /// out when the remote path is "." or empty.
        /// </summary>
        private void AddConnectCommand()
        {
            m_cmdList.Add(new FTPCommand("USER", new int[] { 220, 230, 331 }, strRemoteUser));
            m_cmdList.Add(new FTPCommand("PASS", new int[] { 230, 202, 220, 331 }, strRemotePass));
            if (strRemotePath.Equals(".") || strRemotePath.Equals(""))
            {

            }
            else
                m_cmdList.Add(new FTPCommand("CWD", new int[] { 250 }, strRemotePath));
        }
        /// <summary>
        /// Binary maps to "TYPE I" and ASCII to "TYPE A" in SetTransferType.
        /// </summary>
        public enum TransferType
        {
            Binary,
            ASCII
        };
        public string RemoteHost
        {
            get
            {
                return strRemoteHost;
            }
            set
            {
                strRemoteHost = value;
            }
        }

        public int RemotePort
        {
            get
            {
                return iRemotePort;
            }
            set
            {
                iRemotePort = value;
            }
        }

        public string RemotePath
        {
            get
            {
                return strRemotePath;
            }
            set
            {
                strRemotePath = value;
            }
        }

        /// <summary>
        /// Write-only; the value is read only when Connect or AddConnectCommand builds the USER and
        /// PASS commands.
        /// </summary>
        public string RemoteUser
        {
            set
            {
                strRemoteUser = value;
            }
        }

        public string RemotePass
        {
            set
            {
                strRemotePass = value;
            }
        }

        /// <summary>
        /// Set by the asynchronous connect completion and by the blocking Connect, and cleared by
        /// CloseSocketConnect.
        /// </summary>
        public bool Connected
        {
            get
            {
                return bConnected;
            }
        }


        /// <summary>
        /// Order matters: each command is sent only after the previous reply passes. PASV must come
        /// before STOR because the STOR reply starts streaming over the DataSocket that PASV
        /// opened.
        /// </summary>
        private void AddUploadFileCommand(string strFileName, string fileid)
        {
            LocalUploadFile = strFileName;

            AddConnectCommand();

            m_cmdList.Add(new FTPCommand("TYPE", new int[] { 200 }, "I"));
            m_cmdList.Add(new FTPCommand("PASV", new int[] { 227 }));
            m_cmdList.Add(new FTPCommand("STOR", new int[] { 125, 150, 250, 226 }, fileid));
            m_cmdList.Add(new FTPCommand("QUIT", new int[] { 221 }));
        }

        /// <summary>
        /// Same sequence as a plain upload, with SIZE first so the remote length is known before
        /// APPE starts streaming.
        /// </summary>
        private void AddUploadFileCommandAppe(string strFileName, string fileid)
        {
            LocalUploadFile = strFileName;

            AddConnectCommand();
            m_cmdList.Add(new FTPCommand("SIZE", new int[] { 213 }, fileid));
            m_cmdList.Add(new FTPCommand("TYPE", new int[] { 200 }, "I"));
            m_cmdList.Add(new FTPCommand("PASV", new int[] { 227 }));
            m_cmdList.Add(new FTPCommand("APPE", new int[] { 125, 150, 250, 226 }, fileid));
            m_cmdList.Add(new FTPCommand("QUIT", new int[] { 221 }));
        }

        /// <summary>
        /// SIZE precedes RETR so GetFileAsy knows how many bytes end the download.
        /// </summary>
        private void AddDownloadFileCommand(string fileid)
        {
            RemoteFileid = fileid;
            AddConnectCommand();
            m_cmdList.Add(new FTPCommand("SIZE", new int[] { 213 }, fileid));
            m_cmdList.Add(new FTPCommand("TYPE", new int[] { 200 }, "I"));
            m_cmdList.Add(new FTPCommand("PASV", new int[] { 227 }));
            m_cmdList.Add(new FTPCommand("RETR", new int[] { 125, 150, 250, 226 }, fileid));
            m_cmdList.Add(new FTPCommand("QUIT", new int[] { 221 }));
        }

        /// <summary>
        /// Control connection of the blocking API; null when not connected.
        /// </summary>
        SocketClient socketControl = null;

        /// <summary>
        /// Blocking login. It reads a 220 greeting, sends USER, and sends PASS only when USER did
        /// not already return 230. For example, 331 followed by PASS and 230 succeeds, while a
        /// direct 230 skips PASS. Any other code disposes the connection and throws IOException.
        /// </summary>
        public void Connect()
        {
            socketControl = new SocketClient(RemoteHost, iRemotePort);
            // Fixed pauses of 500 ms around the connect.
            System.Threading.Thread.Sleep(500);
            try
            {
                socketControl.Connect();
            }
            catch (Exception ex)
            {
                throw new IOException("服务器连接失败：" + ex.Message);
            }

            System.Threading.Thread.Sleep(500);

            ReadReply();
            if (iReplyCode != 220)
            {
                CloseSocketConnect();
                // Substring(4) drops the "NNN " prefix so only the server's text goes into the
                // message.
                throw new IOException("服务器连接失败：" + strReply.Substring(4));
            }

            SendCommand("USER " + strRemoteUser);

            if (!(iReplyCode == 331 || iReplyCode == 230))
            {
                CloseSocketConnect();
                throw new IOException("用户登陆失败：" + strReply.Substring(4));
            }


            if (iReplyCode != 230)
            {
                SendCommand("PASS " + strRemotePass);
                if (!(iReplyCode == 230 || iReplyCode == 202))
                {
                    CloseSocketConnect();
                    throw new IOException("密码认证失败：" + strReply.Substring(4));
                }
            }
            bConnected = true;

            // ChDir throws when CWD does not return 250, so a bad remote path fails Connect after
            // the login has succeeded.
            if (!string.IsNullOrEmpty(strRemotePath))
            {
                ChDir(strRemotePath);
            }
        }

        /// <summary>
        /// SendCommand also reads the QUIT reply before the connection is disposed.
        /// </summary>
        public void DisConnect()
        {
            if (socketControl != null)
            {
                SendCommand("QUIT");
            }
            CloseSocketConnect();
        }

        /// <summary>
        /// Records the new type only when the server answers 200; otherwise it throws with the
        /// server's text.
        /// </summary>
        public void SetTransferType(TransferType ttType)
        {
            if (ttType == TransferType.Binary)
            {
                SendCommand("TYPE I");
            }
            else
            {
                SendCommand("TYPE A");
            }
            if (iReplyCode != 200)
            {
                throw new IOException(strReply.Substring(4));
            }
            else
            {
                trType = ttType;
            }
        }

        public TransferType GetTransferType()
        {
            return trType;
        }

        /// <summary>
        /// Lists the remote directory over a fresh passive connection. It reads until a chunk
        /// shorter than buffer.Length (2048) arrives and splits the text on '\n'. Each entry keeps
        /// its trailing '\r', and the last element is empty when the listing ends with a newline.
        /// </summary>
        public string[] Dir(string strMask)
        {
            // Open a data transfer connection
            if (!bConnected)
            {
                Connect();
            }

            SocketClient socketData = CreateDataSocket();

            SendCommand("LIST " + strMask);

            // 226 is accepted here because the transfer-complete reply may already have been read
            // with the LIST reply. The second ReadReply below is skipped in that case.
            if (!(iReplyCode == 150 || iReplyCode == 125 || iReplyCode == 226))
            {
                throw new IOException(strReply.Substring(4));
            }

            strMsg = "";
            while (true)
            {
                int iBytes = 0;

                strMsg += socketData.ReceiveMsg(out iBytes);

                if (iBytes < buffer.Length)
                {
                    break;
                }

            }
            char[] seperator = { '\n' };
            string[] mess = strMsg.Split(seperator);

            socketData.Disconnect();

            if (iReplyCode != 226)
            {
                ReadReply();
                if (iReplyCode != 226)
                {
                    throw new IOException(strReply.Substring(4));
                }
            }

            return mess;
        }

        /// <summary>
        /// Sends SIZE with the file-name part only and returns the byte count from a 213 reply. For
        /// example, "213 4096" gives 4096.
        /// </summary>
        public Int64 GetFileSize(string strFileName)
        {

            if (!bConnected)
            {
                Connect();
            }

            SendCommand("SIZE " + System.IO.Path.GetFileName(strFileName));
            Int64 lSize = 0;
            if (iReplyCode == 213)
            {
                lSize = Int64.Parse(strReply.Substring(4));
            }
            else
            {
                throw new IOException(strReply.Substring(4));
            }
            return lSize;
        }

        public void Delete(string strFileName)
        {
            if (!bConnected)
            {
                Connect();
            }

            SendCommand("DELE " + strFileName);

            if (iReplyCode != 250)
            {
                throw new IOException(strReply.Substring(4));
            }
        }

        /// <summary>
        /// Two-step rename: RNFR must get 350 before RNTO is sent, and RNTO must return 250.
        /// </summary>
        public void Rename(string strOldFileName, string strNewFileName)
        {
            if (!bConnected)
            {
                Connect();
            }

            SendCommand("RNFR " + strOldFileName);

            if (iReplyCode != 350)
            {
                throw new IOException(strReply.Substring(4));
            }

            // rnto

            SendCommand("RNTO " + strNewFileName);

            if (iReplyCode != 250)
            {
                throw new IOException(strReply.Substring(4));
            }
        }

        /// <summary>
        /// Downloads every listing entry that contains a '.' into strFolder, stripping the '\r'
        /// that Dir leaves on each line.
        /// </summary>
        public void Get(string strFileNameMask, string strFolder)
        {

            if (!bConnected)
            {
                Connect();
            }

            string[] strFiles = Dir(strFileNameMask);

            foreach (string Item in strFiles)
            {
                if (!Item.Equals(""))
                {
                    if (Item.LastIndexOf(".") > -1)
                    {
                        Get(Item.Replace("\r", ""), strFolder, Item.Replace("\r", ""));
                    }
                }
            }
        }

        /// <summary>
        /// Acts only on entries that start with "-r", the long-listing form of a regular file. The
        /// last space-separated field becomes both remote and local name; for example, "-rw-r--r--
        /// 1 u g 10 Jan 1 00:00 a.txt" gives "a.txt". Other entries are skipped silently.
        /// </summary>
        public void Get(string strRemoteFileName, string strFolder, string strLocalFileName)
        {
            if (strLocalFileName.StartsWith("-r"))
            {
                string[] fields = strLocalFileName.Split(new char[] { ' ' });
                strRemoteFileName = strLocalFileName = fields[fields.Length - 1];
                if (!bConnected)
                {
                    Connect();
                }
                SetTransferType(TransferType.Binary);
                if (strLocalFileName.Equals(""))
                {
                    strLocalFileName = strRemoteFileName;
                }

                // Rejects names that resolve outside strFolder, such as "../x", and names that
                // resolve outside the current directory.
                if (!IsInsideFolder(strFolder, strFolder + @"//" + strLocalFileName) ||
                    !IsInsideFolder("", strLocalFileName))
                {
                    throw new IOException("Invalid local file name: " + strLocalFileName);
                }

                if (!File.Exists(strFolder + @"//" + strLocalFileName))
                {
                    Stream st = File.Create(strFolder + @"//" + strLocalFileName);
                    st.Close();
                }

                // FileMode.Create truncates, so the file is always written from the start.
                FileStream output = new
                    FileStream(strFolder + @"//" + strLocalFileName, FileMode.Create);

                SocketClient socketData = CreateDataSocket();

                SendCommand("RETR " + strRemoteFileName);

                if (!(iReplyCode == 150 || iReplyCode == 125 || iReplyCode == 226 ||
                    iReplyCode == 250))
                {
                    output.Close();
                    socketData.Dispose();
                    throw new IOException(strReply.Substring(4));
                };

                // Writes each chunk before testing its size; a final chunk of zero bytes ends the
                // loop.
                while (true)
                {
                    int iBytes = 0;
                    byte[] datas = socketData.ReadBytes(out iBytes);
                    output.Write(datas, 0, iBytes);

                    if (iBytes <= 0)
                    {
                        break;
                    }
                }

                output.Close();

                if (socketData.isConnected)
                {
                    socketData.Dispose();
                }

                // When the completion reply has not been seen yet, one more reply is read, and it
                // must be 226 or 250.
                if (iReplyCode != 226 && iReplyCode != 250)
                {
                    ReadReply();
                    if (iReplyCode != 226 && iReplyCode != 250)
                    {
                        throw new IOException(strReply.Substring(4));
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether path resolves inside folder; an empty folder means the current
        /// directory. A separator is appended to the base so "C:\data" does not match
        /// "C:\database\x". The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Posts the first receive of the asynchronous download. Each later chunk is re-posted from
        /// download_args_Completed on the same args.
        /// </summary>
        private void doDownloadFile()
        {
            download_args.SetBuffer(downloadbys, 0, downloadbys.Length);
            download_args.UserToken = DataSocket;
            download_args.Completed += new EventHandler<SocketAsyncEventArgs>(download_args_Completed);
            if (!DataSocket.ReceiveAsync(download_args)) ThreadPool.QueueUserWorkItem(s => download_args_Completed(DataSocket, download_args));
        }

        /// <summary>
        /// One args object is reused for all chunks of a download.
        /// </summary>
        SocketAsyncEventArgs download_args = new SocketAsyncEventArgs();
        private double totaldown = 0;

        /// <summary>
        /// Appends each received chunk to LocalStream. The download finishes only when totaldown
        /// equals the SIZE value exactly; otherwise another receive is posted.
        /// </summary>
        private void download_args_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (e.BytesTransferred > 0)
            {

                totaldown += e.BytesTransferred;
                LocalStream.Write(e.Buffer, e.Offset, e.BytesTransferred);
                // totaldown is a double, so this is floating-point division. For example, 512000
                // of 1024000 bytes gives 50.
                exactpercent = totaldown / length * 100;

                // Progress is published only when it has advanced more than one point since the
                // last report, or has reached 100, which limits updates to roughly a hundred.
                if (exactpercent - lastpercent > 1 || exactpercent == 100)
                {
                    percent = Math.Round(exactpercent, 0);
                    elapsed = System.DateTime.Now.Subtract(start);
                    seconds = elapsed.TotalSeconds;
                    // Speed is ConvertByteToMB of the bytes so far divided by elapsed seconds.
                    // Remaining time is the remaining amount divided by that speed.
                    exactspeed = UtilTool.ConvertByteToMB(totaldown) / seconds;
                    speed = Math.Round(exactspeed, 2);
                    lefttime = UtilTool.ConvertByteToMB(length - totaldown) / exactspeed;
                    lefttime = Math.Round(lefttime, 0);
                    UploadFile.DownloadPercent = percent;
                    UploadFile.DownloadSpeed = speed;
                    UploadFile.DownloadLeftTime = lefttime;
                    lastpercent = exactpercent;
                }

                if (totaldown == length)
                {
                    LocalStream.Flush();
                    LocalStream.Close();
                    UploadFile.Downloading = false;
                    DataSocket.Close();
                    DataSocket.Dispose();
                    // Forces a collection after the download's buffers and sockets are released.
                    System.GC.Collect();
                }
                else
                {
                    if (!DataSocket.ReceiveAsync(e)) ThreadPool.QueueUserWorkItem(s => download_args_Completed(DataSocket, e));
                }
            }
            else
            {
                //数据连接在收完之前结束
                LocalStream.Close();
                UploadFile.Downloading = false;
                DataSocket.Close();
            }

        }

        //Download file asynchronous
        private void GetFileAsy()
        {
            // Resets the shared progress fields for a new download using the size from the SIZE
            // reply. lengthmb is computed with integer division on long, so 1500000 bytes gives 1.
            length = RemoteFileSize;
            lastpercent = 0;
            percent = 0;
            exactpercent = 0;
            lengthmb = length / 1024 / 1024;
            totalMb = Math.Round(lengthmb, 3);
            speed = 0;
            lefttime = 0;
            start = System.DateTime.Now;
            exactspeed = 0;
            seconds = 0;

            doDownloadFile();
        }

        double seconds;
        TimeSpan elapsed;

        /// <summary>
        /// Blocking download into the caller's stream. It sends SIZE, TYPE I, PASV and RETR, then
        /// reads until a read returns zero bytes, publishing progress into UploadFile as it goes.
        /// The stream is not closed here.
        /// </summary>
        public void GetFile(string strRemoteFileName, Stream output)
        {
            if (!bConnected)
            {
                Connect();
            }

            //Get file size
            Int64 size = GetFileSize(strRemoteFileName);

            SetTransferType(TransferType.Binary);

            SocketClient socketData = CreateDataSocket();

            SendCommand("RETR " + strRemoteFileName);

            if (!(iReplyCode == 150 || iReplyCode == 125 || iReplyCode == 226 ||
                iReplyCode == 250))
            {
                socketData.Dispose();
                throw new IOException(strReply.Substring(4));
            };

            double receivedBytes = 0;
            double percent = 0;
            double exactpercent = 0;
            double lastpercent = 0;
            double lengthmb = size / 1024 / 1024;
            double totalMb = Math.Round(lengthmb, 3);
            double speed = 0;//speed
            double lefttime = 0;
            System.DateTime start = System.DateTime.Now;
            double seconds = 0;//second
            double exactspeed = 0;//speed

            while (true)
            {
                int iBytes = 0;
                byte[] datas = socketData.ReadBytes(out iBytes);
                output.Write(datas, 0, iBytes);

                receivedBytes += iBytes;
                exactpercent = receivedBytes / size * 100;

                if (exactpercent - lastpercent > 1 || exactpercent == 100)
                {
                    percent = UtilTool.CreatePercent(exactpercent);
                    TimeSpan elapsed = System.DateTime.Now.Subtract(start);
                    seconds = elapsed.TotalSeconds;
                    exactspeed = UtilTool.ConvertByteToMB(receivedBytes) / seconds;
                    speed = UtilTool.CreatePercent(exactspeed);
                    // Remaining time divides by the rounded speed value from CreatePercent, not by
                    // exactspeed.
                    lefttime = UtilTool.ConvertByteToMB(size - receivedBytes) / speed;
                    lefttime = Math.Round(lefttime, 0);

                    UploadFile.DownloadPercent = percent;
                    UploadFile.DownloadSpeed = speed;
                    UploadFile.DownloadLeftTime = lefttime;
                    lastpercent = exactpercent;

                }

                if (iBytes <= 0)
                {
                    break;
                }
            }

            if (socketData.isConnected)
            {
                socketData.Dispose();
            }

            if (iReplyCode != 226 && iReplyCode != 250)
            {
                ReadReply();
                if (iReplyCode != 226 && iReplyCode != 250)
                {
                    throw new IOException(strReply.Substring(4));
                }
            }
        }

        /// <summary>
        /// Resumes a download by appending to the local file. REST size tells the server to start
        /// at that byte offset; only the RETR reply is checked, not the REST reply.
        /// </summary>
        public void GetBrokenFile(string strRemoteFileName, string strFolder, string strLocalFileName, Int64 size)
        {
            if (!bConnected)
            {
                Connect();
            }

            SetTransferType(TransferType.Binary);

            // FileMode.Append creates the file if it is missing and positions at its end, so size
            // should equal the local length already present.
            FileStream output = new
                FileStream(strFolder + "//" + strLocalFileName, FileMode.Append);


            SocketClient socketData = CreateDataSocket();

            //resume broken point,offset index
            SendCommand("REST " + size.ToString());
            SendCommand("RETR " + strRemoteFileName);

            if (!(iReplyCode == 150 || iReplyCode == 125 || iReplyCode == 226 ||
                iReplyCode == 250))
            {
                output.Close();
                socketData.Dispose();
                throw new IOException(strReply.Substring(4));
            }

            while (true)
            {
                int iBytes = 0;
                byte[] datas = socketData.ReadBytes(out iBytes);

                output.Write(datas, 0, iBytes);
                if (iBytes <= 0)
                {
                    break;
                }
            }

            output.Close();

            if (socketData.isConnected)
            {
                socketData.Dispose();
            }

            if (iReplyCode != 226 && iReplyCode != 250)
            {
                ReadReply();
                if (iReplyCode != 226 && iReplyCode != 250)
                {
                    throw new IOException(strReply.Substring(4));
                }
            }
        }

        /// <summary>
        /// Single watchdog shared by connect, greeting and each upload chunk. Once armed it fires
        /// every SocketTimeOut until it is disabled or disposed.
        /// </summary>
        System.Threading.Timer mytimer = null;

        /// <summary>
        /// Timeout handler. It marks the file failed, disposes the watchdog, closes the upload
        /// stream and clears the queue. It then parks this client in Old_fc so UploadSingleFileApp
        /// can close its sockets later. Exceptions during cleanup are ignored.
        /// </summary>
        private void timerCheck(object stateInfo)
        {
            switch (useLanguage)
            {
                case "zh-cn":
                    UploadFile.ErrorMsg = "无法连接到服务器，请检查网络或联系管理员！";
                    break;
                case "en":
                    UploadFile.ErrorMsg = "Unable to connect to server, please check your network or contact the administrator!";
                    break;
            }

            UploadFile.ErrorMsg = "无法连接到服务器，请检查网络或联系管理员！";
            UploadFile.FileState = -1;

            try
            {
                mytimer.Dispose();
                mytimer = null;
                if (uploadStream != null)
                    uploadStream.Close();

                CancelCommand();

                UploadFile.Old_fc = this;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Sends the next chunk of at most buffer.Length bytes, with the watchdog armed for the
        /// send. When the stream is null, closed or exhausted, it closes the stream and the data
        /// connection and marks the file completed. In stream mode, closing the data connection
        /// tells the server the file has ended.
        /// </summary>
        private void doUploadFile()
        {
            if (uploadStream != null && uploadStream.CanRead && (iBytes = uploadStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (mytimer == null)
                {
                    TimerCallback tcb = timerCheck;
                    mytimer = new System.Threading.Timer(tcb, null, SocketTimeOut, SocketTimeOut);
                }
                else
                {
                    mytimer.Change(SocketTimeOut, SocketTimeOut);
                }


                // Only iBytes bytes are sent, so a 5000-byte file goes as 2048, 2048 and 904.
                file_args.SetBuffer(buffer, 0, iBytes);
                file_args.UserToken = DataSocket;
                // The handler is added for each chunk and removed again in senddata_Completed.
                // Delegates with the same target and method compare equal, so only one
                // subscription is live at a time.
                file_args.Completed += new EventHandler<SocketAsyncEventArgs>(senddata_Completed);

                //同步完成时不会触发Completed事件，直接交给回调处理
                if (!DataSocket.SendAsync(file_args)) ThreadPool.QueueUserWorkItem(s => senddata_Completed(DataSocket, file_args));
            }
            else
            {
                if (uploadStream != null)
                    uploadStream.Close();

                DataSocket.Dispose();
                if (UploadFile != null)
                {
                    UploadFile.Completed = true;
                    UploadFile.FileState = 3;
                }

                System.GC.Collect();
            }
        }

        /// <summary>
        /// Prepares an APPE resume. The local file is positioned at the remote size, and uploaded
        /// starts there so progress includes what the server already has. For example, 4096 bytes
        /// remote of 10000 sends bytes 4096 to 9999 and starts at 40.96%.
        /// </summary>
        private void PutFileAsyAppe(string strFileName)
        {
            uploadStream = new FileStream(strFileName, FileMode.Open, FileAccess.Read);
            length = UploadFile.FileSizeByte;
            // The position must be set before doUploadFile reads the first chunk.
            uploadStream.Position = RemoteFileSize;
            uploaded = RemoteFileSize;

            iBytes = 0;

            lastpercent = 0;
            percent = 0;
            exactpercent = 0;
            lengthmb = length / 1024 / 1024;
            totalMb = Math.Round(lengthmb, 3);
            speed = 0;
            lefttime = 0;
            start = System.DateTime.Now;
            exactspeed = 0;
            doUploadFile();
        }

        //释放资源
        public void CloseStream()
        {
            try
            {
                if (uploadStream != null)
                {
                    MainSocket.Close();
                    uploadStream.Close();
                    uploadStream = null;
                }
            }
            catch (Exception ex)
            {

            }
        }

        //Upload file asynchronous
        private void PutFileAsy(string strFileName)
        {
            uploadStream = new FileStream(strFileName, FileMode.Open, FileAccess.Read);

            iBytes = 0;
            uploaded = 0;
            length = uploadStream.Length;


            lastpercent = 0;
            percent = 0;
            exactpercent = 0;
            lengthmb = length / 1024 / 1024;
            totalMb = Math.Round(lengthmb, 3);
            speed = 0;
            lefttime = 0;
            start = System.DateTime.Now;
            exactspeed = 0;
            doUploadFile();
        }

        /// <summary>
        /// Reused for every chunk of the asynchronous upload.
        /// </summary>
        SocketAsyncEventArgs file_args = new SocketAsyncEventArgs();
        /// <summary>
        /// BLOCK_SIZE is static, so it is set at type initialization before this instance
        /// initializer runs, and buffer gets 2048 bytes. buffer is also the length reference that
        /// ends reads in ReadLine, Dir and GetDir.
        /// </summary>
        byte[] buffer = new byte[BLOCK_SIZE];
        private static Int32 BLOCK_SIZE = 2048;


        //进度条相关参数
        private long length;
        private double lastpercent;
        private double percent;
        private double exactpercent;

        private double lengthmb;
        private double totalMb;
        private double speed;
        private double lefttime;
        private DateTime start;
        private double exactspeed;


        /// <summary>
        /// Runs after each chunk send. It disables the watchdog first. A failed send tears down
        /// both connections and marks the file failed. Otherwise it counts the chunk, publishes
        /// progress, honours delete or pause, and sends the next chunk.
        /// </summary>
        private void senddata_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (mytimer != null)
            {
                mytimer.Change(Timeout.Infinite, 0);
            }

            if (e.SocketError != SocketError.Success)
            {
                UploadFile.FileState = -1;

                switch (useLanguage)
                {
                    case "zh-cn":
                        UploadFile.ErrorMsg = "数据发送失败！请重新上传！";
                        break;
                    case "en":
                        UploadFile.ErrorMsg = "Data transmission failure! Please re upload!";
                        break;
                }

                UploadFile.ErrorMsg = "数据发送失败！请重新上传！";

                try
                {
                    uploadStream.Close();

                    DataSocket.Close();
                    DataSocket.Dispose();
                    CancelCommand();
                    MainSocket.Close();
                    MainSocket.Dispose();
                }
                catch (Exception ex)
                {
                }

            }
            else
            {
                file_args.Completed -= new EventHandler<SocketAsyncEventArgs>(senddata_Completed);
                // iBytes still holds the size of the chunk just sent, because doUploadFile reads
                // the next chunk only after this handler finishes.
                uploaded += iBytes;
                exactpercent = uploaded / length * 100;

                // Deleted and Paused are checked only inside this block. A pause therefore takes
                // effect once progress has advanced more than one point since the last report, or
                // at 100%.
                if (exactpercent - lastpercent > 1 || exactpercent == 100)
                {
                    percent = Math.Round(exactpercent, 0);
                    TimeSpan elapsed = System.DateTime.Now.Subtract(start);
                    double second = elapsed.TotalSeconds;
                    exactspeed = UtilTool.ConvertByteToMB(uploaded) / second;
                    speed = Math.Round(exactspeed, 2);
                    lefttime = UtilTool.ConvertByteToMB(length - uploaded) / exactspeed;
                    lefttime = Math.Round(lefttime, 0);

                    // Dropping the reference on delete means no further progress is written to
                    // that FtpFile.
                    if (UploadFile.Deleted)
                    {
                        UploadFile = null;
                    }

                    if (UploadFile == null || UploadFile.Deleted || UploadFile.Paused)
                    {
                        uploadStream.Close();
                        DataSocket.Close();
                        DataSocket.Dispose();
                        CancelCommand();

                        MainSocket.Close();
                        MainSocket.Dispose();
                        System.Threading.Thread.Sleep(2000);
                        return;
                    }


                    if (UploadFile != null)
                    {
                        UploadFile.UploadPercent = percent;
                        UploadFile.Speed = speed;
                        UploadFile.LeftTime = lefttime;
                    }
                    lastpercent = exactpercent;
                }


                doUploadFile();
            }
        }

        /// <summary>
        /// Blocking upload with STOR of the file-name part of fileId. It requires 125 or 150 before
        /// sending, then writes the file in buffer-sized chunks. It stops early when UploadFile is
        /// marked deleted at a progress step.
        /// </summary>
        public void PutFile(string strFileName, string fileId)
        {
            if (!bConnected)
            {
                Connect();
            }

            SocketClient socketData = CreateDataSocket();

            SendCommand("STOR " + System.IO.Path.GetFileName(fileId));
            if (!(iReplyCode == 125 || iReplyCode == 150))
            {
                socketData.Dispose();
                throw new IOException(strReply.Substring(4));
            }

            FileStream input = new FileStream(strFileName, FileMode.Open, FileAccess.Read);
            int bytes = 0;

            double uploaded = 0;
            double percent = 0;
            long length = input.Length;
            double exactpercent = 0;
            double lastpercent = 0;
            double lengthmb = length / 1024 / 1024;
            double totalMb = Math.Round(lengthmb, 3);
            double speed = 0;
            double lefttime = 0;
            DateTime start = System.DateTime.Now;
            double second = 0;
            double exactspeed = 0;

            while ((bytes = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                socketData.SendBytes(buffer, 0, bytes);
                uploaded += bytes;

                exactpercent = uploaded / length * 100;

                if (exactpercent - lastpercent > 1 || exactpercent == 100)
                {
                    percent = UtilTool.CreatePercent(exactpercent);
                    TimeSpan elapsed = System.DateTime.Now.Subtract(start);
                    second = elapsed.TotalSeconds;
                    exactspeed = UtilTool.ConvertByteToMB(uploaded) / second;
                    speed = UtilTool.CreatePercent(exactspeed);
                    lefttime = UtilTool.ConvertByteToMB(length - uploaded) / speed;
                    lefttime = Math.Round(lefttime, 0);

                    if (UploadFile.Deleted)
                    {
                        UploadFile = null;
                        break;
                    }

                    lastpercent = exactpercent;

                }
            }



            input.Close();

            if (socketData.isConnected)
            {
                socketData.Dispose();
            }

            // The 226 or 250 completion reply is read after the data connection is disposed.
            if (iReplyCode != 226 && iReplyCode != 250)
            {
                ReadReply();
                if (iReplyCode != 226 && iReplyCode != 250)
                {
                    throw new IOException(strReply.Substring(4));
                }
            }
        }

        /// <summary>
        /// Blocking upload that reports through uploadAgrs. Returns 1 when cancelled and 0 when all
        /// bytes are sent. With fileExists it appends after the bytes already on the server;
        /// otherwise it stores a new file.
        /// </summary>
        public int PutFile(string strFileName, string strFileId, bool fileExists, ref UploadAgrs uploadAgrs)
        {
            if (!Connected)
            {
                Connect();
            }
            SocketClient socketData = CreateDataSocket();
            FileStream input = new FileStream(strFileName, FileMode.Open, FileAccess.Read);
            uploadAgrs.totalBytes = input.Length;

            int bytes;
            if (fileExists)
            {
                // The remote size becomes the local read offset. For example, 4096 bytes already
                // uploaded means reading resumes at byte 4096.
                Int64 offset = GetFileSize(strFileId);
                SendCommand("APPE " + strFileId);
                input.Position = offset;
                uploadAgrs.bytesSent = offset;
            }
            else
            {
                SendCommand("STOR " + strFileId);
                uploadAgrs.bytesSent = 1;
            }

            uploadAgrs.currentSize = 1;
            if (iReplyCode != 125 && iReplyCode != 150)
            {
                input.Close();
                socketData.Dispose();
                throw new IOException(strReply.Substring(4));
            }


            bytes = 0;
            while ((bytes = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is checked once per chunk. Closing the data connection early still
                // needs the server's completion reply to be read.
                if (uploadAgrs.isCancel)
                {
                    input.Close();

                    if (socketData.isConnected)
                    {
                        socketData.Dispose();
                    }

                    if (iReplyCode != 226 && iReplyCode != 250)
                    {
                        ReadReply();
                        if (iReplyCode != 226 && iReplyCode != 250)
                        {
                            throw new IOException(strReply.Substring(4));
                        }
                    }

                    return 1;
                }

                //暂停时等到继续或取消
                while (uploadAgrs.isSuspend && !uploadAgrs.isCancel)
                {
                    System.Threading.Thread.Sleep(1000);
                }

                socketData.SendBytes(buffer, 0, bytes);
                uploadAgrs.bytesSent += bytes;
                uploadAgrs.currentSize += bytes;
            }
            input.Close();

            if (socketData.isConnected)
            {
                socketData.Dispose();
            }

            if (iReplyCode != 226 && iReplyCode != 250)
            {
                ReadReply();
                if (iReplyCode != 226 && iReplyCode != 250)
                {
                    throw new IOException(strReply.Substring(4));
                }
                return 0;
            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// Returns an NLST listing of the current directory with each CRLF replaced by "|". For
        /// example, "a.txt\r\nb.txt\r\n" becomes "a.txt|b.txt|".
        /// </summary>
        public string GetDir()
        {
            if (!bConnected)
            {
                Connect();
            }

            SocketClient socketData = CreateDataSocket();

            SendCommand("NLST ");

            if (!(iReplyCode == 150 || iReplyCode == 125 || iReplyCode == 226 ||
                iReplyCode == 257))
            {
                throw new IOException(strReply.Substring(4));
            }

            strMsg = "";

            while (true)
            {
                int iBytes = 0;
                strMsg += socketData.ReceiveMsg(out iBytes);
                // Replacing on the whole accumulated string after each chunk also catches a CRLF
                // whose '\r' and '\n' arrived in different chunks.
                strMsg = strMsg.Replace(CRLF, "|");

                if (iBytes < buffer.Length)
                {
                    break;
                }
            }

            socketData.Disconnect();

            if (iReplyCode != 226)
            {
                ReadReply();
                if (iReplyCode != 226)
                {
                    throw new IOException(strReply.Substring(4));
                }
            }
            return strMsg;
        }

        /// <summary>
        /// Same as GetDir(), listing the given path instead of the current directory.
        /// </summary>
        public string GetDir(string path)
        {
            if (!bConnected)
            {
                Connect();
            }

            SocketClient socketData = CreateDataSocket();
            SendCommand("NLST " + path);

            if (!(iReplyCode == 150 || iReplyCode == 125 || iReplyCode == 226 ||
                iReplyCode == 257))
            {
                throw new IOException(strReply.Substring(4));
            }

            strMsg = "";

            while (true)
            {
                int iBytes = 0;
                strMsg += socketData.ReceiveMsg(out iBytes);
                strMsg = strMsg.Replace(CRLF, "|");

                if (iBytes < buffer.Length)
                {
                    break;
                }
            }

            socketData.Disconnect();

            if (iReplyCode != 226)
            {
                ReadReply();
                if (iReplyCode != 226)
                {
                    throw new IOException(strReply.Substring(4));
                }
            }
            return strMsg;
        }


        /// <summary>
        /// MKD must return 257.
        /// </summary>
        public void MkDir(string strDirName)
        {

            if (!bConnected)
            {
                Connect();
            }
            SendCommand("MKD " + strDirName);

            if (iReplyCode != 257)
            {
                throw new IOException(strReply.Substring(4));
            }
        }
        /// <summary>
        /// RMD must return 250.
        /// </summary>
        public void RmDir(string strDirName)
        {
            if (!bConnected)
            {
                Connect();
            }
            SendCommand("RMD " + strDirName);

            if (iReplyCode != 250)
            {
                throw new IOException(strReply.Substring(4));
            }
        }
        /// <summary>
        /// Sends CWD unless the target is "." or empty, and on a 250 reply records the new path in
        /// strRemotePath.
        /// </summary>
        public void ChDir(string strDirName)
        {
            if (strDirName.Equals(".") || strDirName.Equals(""))
            {
                return;
            }
            if (!bConnected)
            {
                Connect();
            }

            SendCommand("CWD " + strDirName);

            if (iReplyCode != 250)
            {
                throw new IOException(strReply.Substring(4));
            }
            this.strRemotePath = strDirName;
        }

        /// <summary>
        /// Last reply code. Both paths write it, and each caller checks it right after SendCommand
        /// or a receive.
        /// </summary>
        int iReplyCode;
        private string strMsg;

        private string strReply;
        private TransferType trType;

        /// <summary>
        /// Reads one complete reply into strReply and iReplyCode. strMsg is reset first so ReadLine
        /// accumulates only new data. An empty reply throws.
        /// </summary>
        private void ReadReply()
        {
            strMsg = "";
            strReply = ReadLine();
            if (!string.IsNullOrEmpty(strReply)) iReplyCode = Convert.ToInt32(strReply.Substring(0, 3));
            else throw new Exception("服务器连接失败！");
        }

        private void CreateDataSocketAsy()
        {
            int index1 = strReply.IndexOf('(');
            int index2 = strReply.IndexOf(')');
            string ipData =
                strReply.Substring(index1 + 1, index2 - index1 - 1);
            int[] parts = new int[6];

            int len = ipData.Length;
            int partCount = 0;
            string buf = "";

            for (int i = 0; i < len && partCount <= 6; i++)
            {
                char ch;
                // A one-character substring always parses, so ch is that character.
                char.TryParse(ipData.Substring(i, 1), out ch);

                if (char.IsDigit(ch))
                    buf += ch.ToString();
                else
                    if (ch != ',')
                    {
                        throw new IOException("Malformed PASV strReply: " +
                            strReply);
                    }

                if (ch == ',' || i + 1 == len)
                {
                    try
                    {
                        parts[partCount++] = int.Parse(buf);
                        buf = "";
                    }
                    catch (Exception)
                    {
                        throw new IOException("Malformed PASV strReply: " + strReply);
                    }
                }
            }
            string ipAddress = parts[0].ToString() + "." + parts[1].ToString() +
                "." + parts[2].ToString() + "." + parts[3].ToString();

            int port = (parts[4] << 8) + parts[5];

            // Overwrites the control address; endPoint now names the data connection.
            endPoint = new DnsEndPoint(ipAddress, port);

            DataSocket = new Socket(AddressFamily.InterNetwork,
                                                  SocketType.Stream,
                                                  ProtocolType.Tcp);

            SocketAsyncEventArgs datasockerargs = new SocketAsyncEventArgs();
            datasockerargs.UserToken = DataSocket;
            datasockerargs.RemoteEndPoint = endPoint;
            datasockerargs.Completed += new EventHandler<SocketAsyncEventArgs>(datasocket_Completed);
            if (!DataSocket.ConnectAsync(datasockerargs)) ThreadPool.QueueUserWorkItem(s => datasocket_Completed(DataSocket, datasockerargs));
        }

        /// <summary>
        /// Runs when the data connect finishes. Only then is the next queued command (STOR, APPE or
        /// RETR) sent, so the server never waits on a data connection that does not exist.
        /// </summary>
        private void datasocket_Completed(object sender, SocketAsyncEventArgs e)
        {
            //数据连接失败时不再发送传输命令
            if (e.SocketError != SocketError.Success)
            {
                CancelCommand();
                MainSocket.Close();
                UploadFile.ErrorMsg = "Conn:无法连接到服务器，请检查网络或联系管理员！";
                UploadFile.FileState = -1;
                return;
            }
            ProceedNextCommand();
        }

        /// <summary>
        /// Blocking version of the PASV handshake. It returns a connected SocketClient, and the
        /// caller must dispose or disconnect it. A non-227 reply or a failed connect throws
        /// IOException.
        /// </summary>
        private SocketClient CreateDataSocket()
        {
            SendCommand("PASV");
            if (iReplyCode != 227)
            {
                throw new IOException(strReply.Substring(4));
            }
            int index1 = strReply.IndexOf('(');
            int index2 = strReply.IndexOf(')');
            string ipData =
                strReply.Substring(index1 + 1, index2 - index1 - 1);
            int[] parts = new int[6];

            int len = ipData.Length;
            int partCount = 0;
            string buf = "";

            for (int i = 0; i < len && partCount <= 6; i++)
            {
                char ch;
                char.TryParse(ipData.Substring(i, 1), out ch);

                if (char.IsDigit(ch))
                    buf += ch.ToString();
                else
                    if (ch != ',')
                    {
                        throw new IOException("Malformed PASV strReply: " +
                            strReply);
                    }

                if (ch == ',' || i + 1 == len)
                {
                    try
                    {
                        parts[partCount++] = int.Parse(buf);
                        buf = "";
                    }
                    catch (Exception)
                    {
                        throw new IOException("Malformed PASV strReply: " + strReply);
                    }
                }
            }
            string ipAddress = parts[0].ToString() + "." + parts[1].ToString() +
                "." + parts[2].ToString() + "." + parts[3].ToString();

            int port = (parts[4] << 8) + parts[5];
            SocketClient socketData = new SocketClient(ipAddress, port);
            try
            {
                socketData.Connect();
            }
            catch (Exception)
            {
                throw new IOException("Can't connect to remote server");
            }
            return socketData;
        }

        /// <summary>
        /// Disposes the blocking control connection and clears the connected flag. It is safe to
        /// call when already closed because of the null check.
        /// </summary>
        private void CloseSocketConnect()
        {
            if (socketControl != null)
            {
                socketControl.Dispose();
                socketControl = null;
            }            
            bConnected = false;
        }

        //i为没有读到数据时已重试的次数
        private string ReadLine(int i = 0)
        {
            // Reads until a chunk shorter than buffer.Length arrives. If the last chunk was empty,
            // it retries up to three times, two seconds apart, before parsing.
            int iBytes = 0;

            while (true)
            {
                strMsg += socketControl.ReceiveMsg(out iBytes);

                if (iBytes < buffer.Length)
                {
                    break;
                }
            }

            if (iBytes == 0 && i < 3)
            {
                System.Threading.Thread.Sleep(2000);
                ReadLine(i + 1);
            }

            return ParseStrMsg();
        }

        /// <summary>
        /// Reduces strMsg to its last complete line. For example, "150 Opening\r\n226 Done\r\n"
        /// splits into three elements, and the second to last gives "226 Done\r". A line whose
        /// fourth character is not a space, such as "220-", is a continuation, so more data is
        /// read.
        /// </summary>
        private string ParseStrMsg()
        {
            if (!string.IsNullOrEmpty(strMsg))
            {
                char[] seperator = { '\n' };
                string[] mess = strMsg.Split(seperator);
                if (strMsg.Length > 2)
                {
                    strMsg = mess[mess.Length - 2];
                }
                else
                {
                    strMsg = mess[0];
                }
                if (!strMsg.Substring(3, 1).Equals(" "))
                {
                    return ReadLine();
                }
            }
            return strMsg;
        }
        /// <summary>
        /// Sends one command terminated by CRLF, waits 500 ms, then reads the reply into strReply
        /// and iReplyCode. Callers decide success from iReplyCode.
        /// </summary>
        private void SendCommand(String strCommand)
        {
            strCommand += CRLF;
            socketControl.SendMessage(strCommand);
            System.Threading.Thread.Sleep(500);
            ReadReply();
        }
    }
}
