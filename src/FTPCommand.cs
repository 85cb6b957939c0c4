/*
 * Holds one text command for a control connection and turns it into the bytes sent on the wire:
 * the command word, an optional space-separated parameter and a CR LF terminator, encoded as
 * UTF-8.
 */
using System.Text;

namespace SelreTo
{
    public class FTPCommand
    {
        const string CRLF = "\r\n";


        public string Command = "";
        public string sParam = "";
        public int iParam = 0;
        public int[] Response;


        public FTPCommand(string cmd, int[] response)
        {
            Command = cmd;
            Response = response;
        }
        public FTPCommand(string cmd, int[] response, string sparam)
        {
            Command = cmd;
            Response = response;
            sParam = sparam;
        }
        public FTPCommand(string cmd, int[] response, string sparam, int iparam)
        {
            Command = cmd;
            Response = response;
            sParam = sparam;
            iParam = iparam;
        }

        /// <summary>
        /// Example: Command "CWD" with sParam "docs" gives the bytes of "CWD docs" plus CR LF. Only
        /// an empty sParam drops the space, and iParam and Response are never written into the
        /// line.
        /// </summary>
        public byte[] GetCommandLine()
        {
            string str = Command;
            if (sParam != "") str += " " + sParam;
            str += CRLF;

            return Encoding.UTF8.GetBytes(str);
        }

    }
}
