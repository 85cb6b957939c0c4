/*
 * Plain holder for one remote server's address, port, login, directory and related settings, plus
 * a Default flag; it has no behaviour.
 */
namespace SelreTo
{
    public class FtpServer
    {
        public string Server { set; get; }
        public int Port { set; get; }
        public string SID { set; get; }
        public string UserName { set; get; }
        public string Password { set; get; }
        public string Directory { get; set; }

        public bool Default { get; set; }

        public string EncryptStr { set; get; }
    }
}
