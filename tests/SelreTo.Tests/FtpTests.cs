/*
 * Checks large-file transfer over FTP and SFTP. Init starts a session whose UploadServers value
 * holds encrypted server strings, Choose picks a file through the Open dialog, and Uploaded waits
 * until the upload directory holds a byte-identical copy named after the file's MD5. Other tests
 * poll progress through UpdateFTPFile, download files back, and register already-uploaded entries.
 * Some tests build FTPClient, MD5, FtpFile and SFTPHelper objects directly to check error texts,
 * hashing progress, the retry limit and speed figures.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelreTo.Tests
{
    // Large files over FTP (vsftpd, 127.0.0.1:2121) and SFTP (sshd, 127.0.0.1:22), started by tests/servers/start.sh.
    [Collection("program")]
    public class FtpTests
    {
        // "127.0.0.1,2121,upload,ftptest,ftppass,FTP1" and "127.0.0.1,22,upload,ftptest,ftppass,SFTP1",
        // encrypted as the page does: openssl enc -aes-128-cbc -K/-iv "SelreToIndiDocX!" -base64
        public const string Ftp = "irnXWUX9kc+8LkfFeowvOojrDja4R3rncT4nvAM/ZH9bf1T6ZM1tXQSB2BQBAyi4";
        /// <summary>
        /// Passed unchanged in UploadServers, in the same encrypted form as Ftp.
        /// </summary>
        public const string Sftp = "NifdzgLwvgv4ba3CheQ1+xYBj8yGhgbmaECO9ZS/SHdo5QF9D3T60u/pCGEvHe0c";
        /// <summary>
        /// Uploaded files are read straight from this local path, so both servers must run on the
        /// test machine.
        /// </summary>
        public const string UploadDir = "/home/ftptest/upload";

        private readonly ProgramFixture p;

        public FtpTests(ProgramFixture program)
        {
            p = program;
        }

        /// <summary>
        /// The default 0–100 MB limits let every generated test file pass the size check.
        /// </summary>
        private string Init(string server, string sizes = "&MinSizeMB=0&MaxSizeMB=100")
        {
            string sid = p.NewSid("ftp");
            p.Get("init?sid=" + sid + "&callback=cb&UploadServers=" + Uri.EscapeDataString(server) + sizes);
            return sid;
        }

        private static string NewFile(string name, int size)
        {
            // A six-character random prefix keeps local file names distinct between runs.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N").Substring(0, 6) + name);
            var bytes = new byte[size];
            // Random bytes give each file its own MD5, so remote names never collide.
            new Random().NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private static string Md5(string path)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }

        private string Choose(string sid, string path)
        {
            Task<string> reply = Task.Run(() => p.Get("ChooseFile?sid=" + sid + "&callback=cb"));
            p.AnswerDialog("Open", path);
            // StartUploadEx每个文件后等1秒再回复一次，等它结束，免得回复到下一个请求
            Thread.Sleep(1500);
            return reply.Result;
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls for up to 100 × 100 ms = 10 s, then returns silently. The assertion that
            // follows reports any failure.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        }

        // 上传后服务器上的文件，按MD5命名
        private string Uploaded(string sid, string server, int size)
        {
            string local = NewFile(".bin", size);
            // The reply names the chosen file as SourceFileName.
            Assert.Contains("\"SourceFileName\":\"" + Path.GetFileName(local) + "\"", Choose(sid, local));
            string remote = Path.Combine(UploadDir, Md5(local) + ".bin");
            // The upload goes on after the reply, so the test waits until the remote file reaches
            // its full length.
            WaitFor(() => File.Exists(remote) && new FileInfo(remote).Length == size);
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(remote));
            return Md5(local);
        }

        [Fact]
        public void ChooseFileUploadsWholeFileToFtpAndSftpUnderItsMd5()
        {
            Uploaded(Init(Ftp), Ftp, 300000);
            Uploaded(Init(Sftp), Sftp, 200000);
        }

        [Fact]
        public void ChooseFileRefusesSizeOutsideLimitsAndCommaNames()
        {
            string sid = Init(Ftp, "&MinSizeMB=1&MaxSizeMB=100");
            string small = NewFile("small.bin", 10);
            // With MinSizeMB=1 a 10-byte file is refused with WJDXXZ. FTP errors are wrapped in
            // ShowFTPErrorMessage instead of the page callback.
            Assert.Equal("ShowFTPErrorMessage({\"querystring\":\"\",\"messageno\":\"WJDXXZ\",\"messageargs\":\"" + Path.GetFileName(small) + "\"})", Choose(sid, small));
            sid = Init(Ftp);
            string comma = NewFile("a,b.bin", 10);
            Assert.Equal("ShowFTPErrorMessage({\"querystring\":\"\",\"messageno\":\"TSFH\",\"messageargs\":\"" + Path.GetFileName(comma) + "\"})", Choose(sid, comma));
        }

        [Fact]
        public void UpdateFtpFileReportsProgressUpToHundred()
        {
            string sid = Init(Ftp);
            string md5 = Uploaded(sid, Ftp, 100000);
            string json = "";
            // The assignment inside the lambda keeps the last polled reply for the assertions
            // below.
            WaitFor(() => (json = p.Get("UpdateFTPFile?sid=" + sid + "&callback=cb")).Contains("\"UploadPercent\":100"));
            Assert.StartsWith("cb([{", json);
            // A finished upload reports FileState 3 and its MD5.
            Assert.Contains("\"FileState\":3", json);
            Assert.Contains("\"Md5Code\":\"" + md5 + "\"", json);
            Assert.Contains("\"UploadPercent\":100", json);
        }

        [Fact]
        public void DownloadFtpFileBringsBytesBackFromFtpAndSftp()
        {
            foreach (string server in new[] { Ftp, Sftp })
            {
                string sid = Init(server);
                string md5 = Uploaded(sid, server, 150000);
                string target = Path.Combine(Path.GetTempPath(), sid + "-back.bin");
                // The FTP file is addressed by list position "0" and the SFTP one by its MD5.
                Task<string> reply = Task.Run(() => p.Get("DownloadFTPFile?sid=" + sid + "&callback=cb&filepos=" + (server == Ftp ? "0" : md5)));
                p.AnswerDialog("Save As", target);
                Assert.StartsWith("cb([{", reply.Result);
                WaitFor(() => File.Exists(target) && new FileInfo(target).Length == 150000);
                Assert.Equal(File.ReadAllBytes(Path.Combine(UploadDir, md5 + ".bin")), File.ReadAllBytes(target));
                // 速度按下载开始以来的时间计算
                Assert.InRange(IndiDocXServer.downloadftpfile.DownloadSpeed, 0.01, 1000);
            }
        }

        [Fact]
        public void AddExistFileListsItAndRemoveAllClears()
        {
            string sid = Init(Sftp);
            // AddExistFile lists a file already on a server without uploading it. The server
            // details come from serverinfos (FTP, port 2121) even though the session was started
            // with SFTP.
            string reply = p.Get("AddExistFile?sid=" + sid + "&callback=cb&filename=old.bin&md5code=ABC&filesize=7&newfilename=ABC.bin&serverinfos=" + Uri.EscapeDataString(Ftp));
            // fileinfo is a JSON object serialised into a string, so its quotes arrive escaped
            // twice.
            Assert.StartsWith("cb({\"fileinfo\":\"{\\\"Completed\\\":true,", reply);
            Assert.Contains("\\\"Port\\\":2121,", reply);
            Assert.Contains("\\\"SourceFileName\\\":\\\"old.bin\\\"", reply);
            // An entry added this way reports FileState 5.
            Assert.Contains("\"FileState\":5", p.Get("UpdateFTPFile?sid=" + sid + "&callback=cb"));

            Assert.Equal("cb()", p.Get("RemoveAllFiles?sid=" + sid + "&callback=cb"));
            // After RemoveAllFiles the list is an empty array.
            Assert.Equal("cb([])", p.Get("UpdateFTPFile?sid=" + sid + "&callback=cb"));
        }

        [Fact]
        public void ServerInfosDecryptIntoUploadServers()
        {
            Assert.Equal("127.0.0.1,2121,upload,ftptest,ftppass,FTP1", AesEncrypt.Decrypt(Ftp));
            // Two encrypted strings joined by ';' become uploadservers[0] and [1] in that order.
            Init(Ftp + ";" + Sftp);
            FtpServer ftp = IndiDocXServer.uploadservers[0], sftp = IndiDocXServer.uploadservers[1];
            // Each field is parsed from the decrypted text, and EncryptStr keeps the encrypted
            // original.
            Assert.Equal(new object[] { "127.0.0.1", 2121, "upload", "ftptest", "ftppass", "FTP1", Ftp },
                new object[] { ftp.Server, ftp.Port, ftp.Directory, ftp.UserName, ftp.Password, ftp.SID, ftp.EncryptStr });
            Assert.Equal(22, sftp.Port);
            Assert.Equal("SFTP1", sftp.SID);
        }

        [Fact]
        public void Md5OfFileMatchesSystemMd5AndReachesHundredPercent()
        {
            // 3 MiB plus 5 bytes leaves a short tail, which must be hashed and counted toward
            // 100%.
            string path = NewFile(".bin", 3 * 1024 * 1024 + 5);
            // This is the program's own MD5 class, hashing from the FtpFile's stream and updating
            // its Md5Percent.
            var file = new FtpFile { FileStream = File.OpenRead(path) };
            string md5 = BitConverter.ToString(new MD5().ComputeHash(file)).Replace("-", "");
            file.FileStream.Close();
            Assert.Equal(Md5(path), md5);
            Assert.Equal(100, file.Md5Percent);
        }

        [Fact]
        public void FtpClientReportsWrongPasswordAndRefusedConnection()
        {
            string path = NewFile(".bin", 100);
            var wrong = new FtpFile();
            // The upload reports failure asynchronously, setting FileState to -1 and a fixed
            // ErrorMsg for a rejected login.
            new FTPClient("127.0.0.1", "upload", "ftptest", "wrongpass", 2121, null, wrong).UploadSingleFile(path, "wrong.bin");
            WaitFor(() => wrong.FileState == -1);
            Assert.Equal(-1, wrong.FileState);
            Assert.Equal("登陆密码错误，请联系管理员！", wrong.ErrorMsg);

            var refused = new FtpFile();
            // A refused connection on port 2199 gives an ErrorMsg starting with "Conn:".
            new FTPClient("127.0.0.1", "upload", "ftptest", "ftppass", 2199, null, refused).UploadSingleFile(path, "refused.bin");
            WaitFor(() => refused.FileState == -1);
            Assert.Equal(-1, refused.FileState);
            Assert.StartsWith("Conn:", refused.ErrorMsg);

            // 服务器接受连接后立即关闭：重试几次后报错，而不是一直重试
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            // Accepts a single connection and closes it immediately.
            Task.Run(() => listener.AcceptTcpClient().Close());
            Task connect = Task.Run(() => new FTPClient("127.0.0.1", "ftptest", "ftppass", null, port).Connect());
            // Wait rethrows Connect's exception as an AggregateException. If Connect kept retrying
            // past 30 s, Wait would return false, nothing would be thrown and the test would fail.
            Assert.Throws<AggregateException>(() => connect.Wait(30000));
            listener.Stop();
        }

        // 慢速上传(约0.25MB/秒)时速度和剩余时间
        [Fact]
        public void SlowSftpUploadShowsSpeedAndTimeLeft()
        {
            var file = new FtpFile();
            var sftp = new SFTPHelper.SFTPOperation("127.0.0.1", "22", "ftptest", "ftppass", "upload", null, file);
            using (var fs = File.OpenRead(NewFile(".bin", 1024 * 1024)))
                sftp.InitFile(fs);
            Thread.Sleep(1000);
            // 256 KB after just over 1 s is at most 0.25 MB/s. The remaining 768 KB at that rate
            // needs about 3 s, hence the 3–4 range.
            sftp.ActionUpdate(256 * 1024);
            Assert.InRange(file.Speed, 0.2, 0.25);
            Assert.InRange(file.LeftTime, 3, 4);
        }
    }
}
