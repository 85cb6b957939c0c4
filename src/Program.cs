/*
 * Starts the Windows Forms message loop with an IndiDocXServer form, taking HTTP and HTTPS ports
 * from arguments or defaults.
 */
using System;
using System.Windows.Forms;

namespace SelreTo
{
    static class Program
    {
        //参数：http端口 https端口
        [STAThread]
        public static void Main(string[] args)
        {
            // A non-numeric argument makes Convert.ToInt32 throw before any window opens.
            int httpport = args.Length > 0 ? Convert.ToInt32(args[0]) : 10080;
            int httpsport = args.Length > 1 ? Convert.ToInt32(args[1]) : 10443;
            Application.EnableVisualStyles();
            // Blocks until the form closes.
            Application.Run(new IndiDocXServer(httpport, httpsport));
        }
    }
}
