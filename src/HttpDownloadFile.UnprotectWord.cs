using System;

namespace SelreTo
{
    public partial class HttpDownloadFile
    {
        private static void UnprotectWord(object word, string psw)
        {
            dynamic doc           = ((dynamic)word).ActiveDocument;

            try
            {
                dynamic wdActiveWindow = ((dynamic)word).ActiveWindow;

                wdActiveWindow.View.Type = 3;        //wdPrintView
                int iOpt              = doc.ProtectionType;

                if (iOpt > -1)
                {
                    doc.Unprotect("<DOCUMENT_PASSWORD_1>");
                }
            }
            catch
            {
                try
                {
                    doc.Unprotect("<DOCUMENT_PASSWORD_2>");
                }
                catch (Exception e)
                {
                    ((dynamic)word).Visible = true;
                    throw e;
                }
            }
        }
    }
}
